/*
 * Stand-in for the Windows directory object picker (ole32 CoCreateInstance of CLSID_DsObjectPicker,
 * objsel.h IDsObjectPicker, objidl.h IDataObject) and for the global memory calls the caller makes
 * on its result (kernel32 GlobalLock/GlobalUnlock, ole32 ReleaseStgMedium). Built as libole32.so.
 *
 * The "user" of the dialog is the setting BRIDARIX_PICK: comma-separated account names, read when
 * the dialog is invoked. Each name is looked up among this machine's local users (getpwnam) and
 * groups (getgrnam); an account is picked in the first target-computer scope whose downlevel filter
 * allows its class (this machine joins no domain, so other scopes hold no accounts). Without
 * DSOP_FLAG_MULTISELECT only the first account found is picked. Nothing named or found is a
 * cancel: S_FALSE and no data object.
 *
 * Layouts are those of 64-bit Windows (ULONG = 32 bits, WCHAR = UTF-16, pointers 64 bits).
 */
#include <grp.h>
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK ((HRESULT)0)
#define S_FALSE ((HRESULT)1)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_UNEXPECTED ((HRESULT)0x8000FFFF)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define DV_E_TYMED ((HRESULT)0x80040069)
#define DV_E_DVASPECT ((HRESULT)0x8004006B)
#define OLE_E_ADVISENOTSUPPORTED ((HRESULT)0x80040003)

#define TYMED_HGLOBAL 1u
#define DVASPECT_CONTENT 1u
#define DSOP_FLAG_MULTISELECT 1u
#define DSOP_SCOPE_TYPE_TARGET_COMPUTER 1u
#define DSOP_DOWNLEVEL_FILTER_USERS 0x80000001u
#define DSOP_DOWNLEVEL_FILTER_LOCAL_GROUPS 0x80000002u
#define DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS 0x80000004u
#define VT_UI1 17
#define VT_ARRAY 0x2000

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IDataObject = { 0x0000010e, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IDsObjectPicker = { 0x0c87e64e, 0x3b7a, 0x11d2, { 0xb9, 0xe0, 0x00, 0xc0, 0x4f, 0xd8, 0xdb, 0xf7 } };
static const GUID CLSID_DsObjectPicker = { 0x17d6ccd8, 0x3b7b, 0x11d2, { 0xb9, 0xe0, 0x00, 0xc0, 0x4f, 0xd8, 0xdb, 0xf7 } };

typedef struct { uint32_t flBothModes, flMixedModeOnly, flNativeModeOnly, flDownlevel; } DSOP_FILTER_FLAGS;
typedef struct
{
    uint32_t cbSize, flType, flScope;
    DSOP_FILTER_FLAGS FilterFlags;
    const WCHAR *pwzDcName, *pwzADsPath;
    HRESULT hr;
} DSOP_SCOPE_INIT_INFO;
typedef struct
{
    uint32_t cbSize;
    const WCHAR *pwzTargetComputer;
    uint32_t cDsScopeInfos;
    DSOP_SCOPE_INIT_INFO *aDsScopeInfos;
    uint32_t flOptions, cAttributesToFetch;
    const WCHAR **apwzAttributeNames;
} DSOP_INIT_INFO;
typedef struct { uint16_t vt, r1, r2, r3; union { void *p; uint8_t pad[16]; } u; } VARIANT;
typedef struct { uint16_t cDims, fFeatures; uint32_t cbElements, cLocks; void *pvData; uint32_t cElements; int32_t lLbound; } SAFEARRAY;
typedef struct { WCHAR *pwzName, *pwzADsPath, *pwzClass, *pwzUPN; VARIANT *pvarFetchedAttributes; uint32_t flScopeType; } DS_SELECTION;
typedef struct { uint32_t cItems, cFetchedAttributes; DS_SELECTION aDsSelection[1]; } DS_SELECTION_LIST;
typedef struct { uint16_t cfFormat; void *ptd; uint32_t dwAspect; int32_t lindex; uint32_t tymed; } FORMATETC;
typedef struct { uint32_t tymed; void *hGlobal; void *pUnkForRelease; } STGMEDIUM;
typedef struct { void **vtbl; } IUnknown;

_Static_assert(sizeof(void *) != 8 || (sizeof(DSOP_INIT_INFO) == 48 && sizeof(DSOP_SCOPE_INIT_INFO) == 56
    && sizeof(DS_SELECTION) == 48 && sizeof(DS_SELECTION_LIST) == 56 && sizeof(VARIANT) == 24
    && sizeof(SAFEARRAY) == 32 && sizeof(FORMATETC) == 32 && sizeof(STGMEDIUM) == 24), "64-bit Windows layouts");

/* An account the user picked: its name, user or group, uid or gid, and the scope it came from. */
typedef struct { char *name; int group; uint32_t id; uint32_t scopeType; } Pick;

typedef struct
{
    void **vtbl;
    int refs;
    int initialized;
    uint32_t options, cScopes, cAttrs;
    DSOP_SCOPE_INIT_INFO *scopes;
    char **attrs;
} Picker;

typedef struct
{
    void **vtbl;
    int refs;
    uint32_t cAttrs, cPicks;
    char **attrs;
    Pick *picks;
} DataObject;

static int guid_eq(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

/* UTF-16 → UTF-8 (NULL stays NULL); names here are account and attribute names. */
static char *utf8_from_wide(const WCHAR *w)
{
    size_t n = 0, i = 0;
    char *s;
    if (!w) return NULL;
    while (w[n]) n++;
    s = malloc(n * 3 + 1);
    for (size_t k = 0; k < n; k++)
    {
        uint32_t c = w[k];
        if (c >= 0xD800 && c < 0xDC00 && k + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++k] - 0xDC00);
        if (c < 0x80) s[i++] = (char)c;
        else if (c < 0x800) { s[i++] = (char)(0xC0 | c >> 6); s[i++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { s[i++] = (char)(0xE0 | c >> 12); s[i++] = (char)(0x80 | (c >> 6 & 0x3F)); s[i++] = (char)(0x80 | (c & 0x3F)); }
        else { s[i++] = (char)(0xF0 | c >> 18); s[i++] = (char)(0x80 | (c >> 12 & 0x3F)); s[i++] = (char)(0x80 | (c >> 6 & 0x3F)); s[i++] = (char)(0x80 | (c & 0x3F)); }
    }
    s[i] = 0;
    return s;
}

/* UTF-8 → UTF-16 into dst (room for strlen(s) + 1 units); returns the end past the terminator. */
static WCHAR *wide_from_utf8(WCHAR *dst, const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *dst++ = (WCHAR)(0xD800 + (c >> 10)); *dst++ = (WCHAR)(0xDC00 + (c & 0x3FF)); }
        else *dst++ = (WCHAR)c;
    }
    *dst++ = 0;
    return dst;
}

/* --- IDataObject: holds the picks; GetData builds a new DS_SELECTION_LIST block each call --- */

static HRESULT DO_QueryInterface(DataObject *self, const GUID *riid, void **ppv)
{
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (!guid_eq(riid, &IID_IUnknown) && !guid_eq(riid, &IID_IDataObject)) return E_NOINTERFACE;
    *ppv = self;
    self->refs++;
    return S_OK;
}

static uint32_t DO_AddRef(DataObject *self) { return (uint32_t)++self->refs; }

static uint32_t DO_Release(DataObject *self)
{
    int refs = --self->refs;
    if (refs == 0)
    {
        for (uint32_t i = 0; i < self->cAttrs; i++) free(self->attrs[i]);
        for (uint32_t i = 0; i < self->cPicks; i++) free(self->picks[i].name);
        free(self->attrs);
        free(self->picks);
        free(self);
    }
    return (uint32_t)refs;
}

static size_t align8(size_t n) { return (n + 7) & ~(size_t)7; }

/*
 * One block: the list with its selections, then every VARIANT, then the SID arrays, then the
 * strings. objectSID is VT_ARRAY|VT_UI1 holding the SID a Unix account maps to (S-1-22-1-uid for
 * users, S-1-22-2-gid for groups); other attributes are VT_EMPTY.
 */
static HRESULT DO_GetData(DataObject *self, const FORMATETC *fmt, STGMEDIUM *medium)
{
    char host[256] = "";
    size_t size, strings = 0;
    uint32_t n = self->cPicks, a = self->cAttrs;
    unsigned char *block, *p;
    WCHAR *w;
    DS_SELECTION_LIST *list;
    VARIANT *vars;

    if (!fmt || !medium) return E_POINTER;
    /* The format number is whatever the caller registered for CFSTR_DSOP_DS_SELECTION_LIST; only
       the aspect and the medium can be checked. */
    if (fmt->dwAspect != DVASPECT_CONTENT) return DV_E_DVASPECT;
    if (!(fmt->tymed & TYMED_HGLOBAL)) return DV_E_TYMED;
    gethostname(host, sizeof host - 1);
    for (uint32_t i = 0; i < n; i++)
        strings += (strlen(self->picks[i].name) * 2 + strlen(host) + 24) * sizeof(WCHAR);
    size = align8(sizeof(DS_SELECTION_LIST) + (n ? n - 1 : 0) * sizeof(DS_SELECTION))
        + (size_t)n * a * sizeof(VARIANT) + (size_t)n * a * (sizeof(SAFEARRAY) + 16) + strings;
    block = calloc(1, size);
    if (!block) return E_OUTOFMEMORY;
    list = (DS_SELECTION_LIST *)block;
    list->cItems = n;
    list->cFetchedAttributes = a;
    vars = (VARIANT *)(block + align8(sizeof(DS_SELECTION_LIST) + (n ? n - 1 : 0) * sizeof(DS_SELECTION)));
    p = (unsigned char *)(vars + (size_t)n * a);
    w = (WCHAR *)(p + (size_t)n * a * (sizeof(SAFEARRAY) + 16));
    for (uint32_t i = 0; i < n; i++)
    {
        Pick *pick = &self->picks[i];
        DS_SELECTION *sel = &list->aDsSelection[i];
        sel->pvarFetchedAttributes = a ? vars + (size_t)i * a : NULL;
        sel->flScopeType = pick->scopeType;
        for (uint32_t k = 0; k < a; k++)
        {
            if (strcasecmp(self->attrs[k], "objectSID") == 0)
            {
                SAFEARRAY *sa = (SAFEARRAY *)p;
                unsigned char *sid = p + sizeof(SAFEARRAY);
                uint32_t sub[2] = { pick->group ? 2u : 1u, pick->id };
                sid[0] = 1;
                sid[1] = 2;
                sid[7] = 22;
                memcpy(sid + 8, sub, sizeof sub);
                sa->cDims = 1;
                sa->fFeatures = 0x0012; /* FADF_STATIC | FADF_FIXEDSIZE: freed with the block */
                sa->cbElements = 1;
                sa->pvData = sid;
                sa->cElements = 16;
                sel->pvarFetchedAttributes[k].vt = VT_ARRAY | VT_UI1;
                sel->pvarFetchedAttributes[k].u.p = sa;
                p += sizeof(SAFEARRAY) + 16;
            }
        }
        sel->pwzName = w;
        w = wide_from_utf8(w, pick->name);
        sel->pwzADsPath = w;
        w = wide_from_utf8(w, "WinNT://");
        w = wide_from_utf8(w - 1, host);
        w = wide_from_utf8(w - 1, "/");
        w = wide_from_utf8(w - 1, pick->name);
        sel->pwzClass = w;
        w = wide_from_utf8(w, pick->group ? "group" : "user");
        /* Local accounts have no user principal name. */
        sel->pwzUPN = w;
        w = wide_from_utf8(w, "");
    }
    medium->tymed = TYMED_HGLOBAL;
    medium->hGlobal = block;
    medium->pUnkForRelease = NULL;
    return S_OK;
}

static HRESULT DO_GetDataHere(DataObject *self, const FORMATETC *fmt, STGMEDIUM *medium) { return E_NOTIMPL; }

static HRESULT DO_QueryGetData(DataObject *self, const FORMATETC *fmt)
{
    if (!fmt) return E_POINTER;
    if (fmt->dwAspect != DVASPECT_CONTENT) return DV_E_DVASPECT;
    return (fmt->tymed & TYMED_HGLOBAL) ? S_OK : DV_E_TYMED;
}

static HRESULT DO_GetCanonicalFormatEtc(DataObject *self, const FORMATETC *in, FORMATETC *out) { return E_NOTIMPL; }
static HRESULT DO_SetData(DataObject *self, const FORMATETC *fmt, STGMEDIUM *medium, int release) { return E_NOTIMPL; }
static HRESULT DO_EnumFormatEtc(DataObject *self, uint32_t dir, void **ppenum) { return E_NOTIMPL; }
static HRESULT DO_DAdvise(DataObject *self, const FORMATETC *fmt, uint32_t advf, void *sink, uint32_t *conn) { return OLE_E_ADVISENOTSUPPORTED; }
static HRESULT DO_DUnadvise(DataObject *self, uint32_t conn) { return OLE_E_ADVISENOTSUPPORTED; }
static HRESULT DO_EnumDAdvise(DataObject *self, void **ppenum) { return OLE_E_ADVISENOTSUPPORTED; }

static void *DataObjectVtbl[] =
{
    (void *)DO_QueryInterface, (void *)DO_AddRef, (void *)DO_Release, (void *)DO_GetData,
    (void *)DO_GetDataHere, (void *)DO_QueryGetData, (void *)DO_GetCanonicalFormatEtc, (void *)DO_SetData,
    (void *)DO_EnumFormatEtc, (void *)DO_DAdvise, (void *)DO_DUnadvise, (void *)DO_EnumDAdvise
};

/* --- IDsObjectPicker --- */

static HRESULT DP_QueryInterface(Picker *self, const GUID *riid, void **ppv)
{
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (!guid_eq(riid, &IID_IUnknown) && !guid_eq(riid, &IID_IDsObjectPicker)) return E_NOINTERFACE;
    *ppv = self;
    self->refs++;
    return S_OK;
}

static uint32_t DP_AddRef(Picker *self) { return (uint32_t)++self->refs; }

static void DP_Clear(Picker *self)
{
    for (uint32_t i = 0; i < self->cAttrs; i++) free(self->attrs[i]);
    free(self->attrs);
    free(self->scopes);
    self->attrs = NULL;
    self->scopes = NULL;
    self->cAttrs = self->cScopes = 0;
}

static uint32_t DP_Release(Picker *self)
{
    int refs = --self->refs;
    if (refs == 0)
    {
        DP_Clear(self);
        free(self);
    }
    return (uint32_t)refs;
}

/* Keeps the options, the scopes with their filters, and the attribute names to fetch. */
static HRESULT DP_Initialize(Picker *self, const DSOP_INIT_INFO *info)
{
    if (!info) return E_POINTER;
    if (info->cbSize != sizeof(DSOP_INIT_INFO) || (info->cDsScopeInfos && !info->aDsScopeInfos)) return E_INVALIDARG;
    for (uint32_t i = 0; i < info->cDsScopeInfos; i++)
        if (info->aDsScopeInfos[i].cbSize != sizeof(DSOP_SCOPE_INIT_INFO)) return E_INVALIDARG;
    DP_Clear(self);
    self->options = info->flOptions;
    self->cScopes = info->cDsScopeInfos;
    self->scopes = calloc(self->cScopes + 1, sizeof(DSOP_SCOPE_INIT_INFO));
    memcpy(self->scopes, info->aDsScopeInfos, self->cScopes * sizeof(DSOP_SCOPE_INIT_INFO));
    self->cAttrs = info->apwzAttributeNames ? info->cAttributesToFetch : 0;
    self->attrs = calloc(self->cAttrs + 1, sizeof(char *));
    for (uint32_t i = 0; i < self->cAttrs; i++)
    {
        self->attrs[i] = utf8_from_wide(info->apwzAttributeNames[i]);
        if (!self->attrs[i]) self->attrs[i] = strdup("");
    }
    for (uint32_t i = 0; i < self->cScopes; i++)
    {
        /* The kept copy must not point into the caller's strings. */
        self->scopes[i].pwzDcName = NULL;
        self->scopes[i].pwzADsPath = NULL;
    }
    self->initialized = 1;
    return S_OK;
}

/* The first target-computer scope whose downlevel filter allows the class; 0 if none. */
static uint32_t DP_ScopeFor(Picker *self, int group)
{
    uint32_t want = group ? (DSOP_DOWNLEVEL_FILTER_LOCAL_GROUPS | DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS) & 0x7FFFFFFFu
                          : DSOP_DOWNLEVEL_FILTER_USERS & 0x7FFFFFFFu;
    for (uint32_t i = 0; i < self->cScopes; i++)
    {
        uint32_t fl = self->scopes[i].FilterFlags.flDownlevel;
        if ((self->scopes[i].flType & DSOP_SCOPE_TYPE_TARGET_COMPUTER) && (fl & 0x80000000u) && (fl & want))
            return DSOP_SCOPE_TYPE_TARGET_COMPUTER;
    }
    return 0;
}

static HRESULT DP_InvokeDialog(Picker *self, void *hwndParent, DataObject **ppdo)
{
    const char *setting = getenv("BRIDARIX_PICK");
    char *names, *save = NULL;
    DataObject *obj;

    if (!ppdo) return E_POINTER;
    *ppdo = NULL;
    if (!self->initialized) return E_UNEXPECTED;
    obj = calloc(1, sizeof(DataObject));
    obj->vtbl = DataObjectVtbl;
    obj->refs = 1;
    names = strdup(setting ? setting : "");
    obj->picks = calloc(strlen(names) + 1, sizeof(Pick));
    for (char *name = strtok_r(names, ", ", &save); name; name = strtok_r(NULL, ", ", &save))
    {
        struct passwd *pw = getpwnam(name);
        struct group *gr = getgrnam(name);
        uint32_t scope;
        Pick *pick = &obj->picks[obj->cPicks];
        /* A name that is both a user and a group is taken as the user where users are allowed. */
        if (pw && (scope = DP_ScopeFor(self, 0)) != 0) { pick->group = 0; pick->id = pw->pw_uid; }
        else if (gr && (scope = DP_ScopeFor(self, 1)) != 0) { pick->group = 1; pick->id = gr->gr_gid; }
        else continue;
        pick->name = strdup(name);
        pick->scopeType = scope;
        obj->cPicks++;
        if (!(self->options & DSOP_FLAG_MULTISELECT)) break;
    }
    free(names);
    if (obj->cPicks == 0)
    {
        DO_Release(obj);
        return S_FALSE;
    }
    obj->cAttrs = self->cAttrs;
    obj->attrs = calloc(obj->cAttrs + 1, sizeof(char *));
    for (uint32_t i = 0; i < obj->cAttrs; i++) obj->attrs[i] = strdup(self->attrs[i]);
    *ppdo = obj;
    return S_OK;
}

static void *PickerVtbl[] =
{
    (void *)DP_QueryInterface, (void *)DP_AddRef, (void *)DP_Release, (void *)DP_Initialize, (void *)DP_InvokeDialog
};

/* --- exports --- */

HRESULT CoCreateInstance(const GUID *rclsid, IUnknown *outer, uint32_t ctx, const GUID *riid, void **ppv)
{
    Picker *picker;
    HRESULT hr;
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (!rclsid || !guid_eq(rclsid, &CLSID_DsObjectPicker)) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    picker = calloc(1, sizeof(Picker));
    if (!picker) return E_OUTOFMEMORY;
    picker->vtbl = PickerVtbl;
    picker->refs = 1;
    hr = DP_QueryInterface(picker, riid, ppv);
    DP_Release(picker);
    return hr;
}

/* HGLOBALs here are fixed blocks: the handle is the address. */
void *GlobalLock(void *hMem) { return hMem; }

int GlobalUnlock(void *hMem) { return 0; }

void ReleaseStgMedium(STGMEDIUM *medium)
{
    if (!medium) return;
    if (medium->pUnkForRelease)
        ((uint32_t (*)(IUnknown *))((IUnknown *)medium->pUnkForRelease)->vtbl[2])(medium->pUnkForRelease);
    else if (medium->tymed == TYMED_HGLOBAL)
        free(medium->hGlobal);
    medium->tymed = 0;
    medium->hGlobal = NULL;
    medium->pUnkForRelease = NULL;
}
