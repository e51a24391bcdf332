/*
 * Stand-in for the Windows text layout and drawing calls of the edit box (002): usp10 (Uniscribe),
 * the gdi32/user32 calls it paints with, and imm32 answering as a machine without an input method.
 * Built into libbridarix_win32.so and mapped for the Bridarix assembly by Bridarix.dll.config.
 *
 * Under Mono an HDC is the GpGraphics* that Graphics.GetHdc() returns and an HFONT is the GpFont*
 * that Font.ToHfont() returns, so everything here draws and measures through Mono's own
 * libgdiplus (its functions are declared by hand below). Brushes and regions are this library's
 * own objects; DeleteObject frees only those. Clipping is kept as a list of disjoint rectangles
 * and handed to libgdiplus rectangle by rectangle, because its region operations on
 * non-rectangular regions give wrong results.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
#define S_OK 0
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_PENDING ((HRESULT)0x8000000A)

/* ---- libgdiplus, declared by hand ---- */
typedef int GpStatus;
typedef struct { float X, Y, Width, Height; } GpRectF;
extern GpStatus GdipCreateFromHDC(void *hdc, void **graphics);
extern GpStatus GdipDeleteGraphics(void *graphics);
extern GpStatus GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, void **bitmap);
extern GpStatus GdipGetImageGraphicsContext(void *image, void **graphics);
extern GpStatus GdipDisposeImage(void *image);
extern GpStatus GdipStringFormatGetGenericTypographic(void **format);
extern GpStatus GdipCloneStringFormat(const void *format, void **clone);
extern GpStatus GdipGetStringFormatFlags(const void *format, int *flags);
extern GpStatus GdipSetStringFormatFlags(void *format, int flags);
extern GpStatus GdipMeasureString(void *graphics, const WCHAR *s, int len, const void *font, const GpRectF *layout,
    const void *format, GpRectF *box, int *fitted, int *lines);
extern GpStatus GdipDrawString(void *graphics, const WCHAR *s, int len, const void *font, const GpRectF *layout,
    const void *format, const void *brush);
extern GpStatus GdipCreateSolidFill(uint32_t argb, void **brush);
extern GpStatus GdipDeleteBrush(void *brush);
extern GpStatus GdipSetTextRenderingHint(void *graphics, int hint);
extern GpStatus GdipSetClipRectI(void *graphics, int x, int y, int w, int h, int combineMode);
extern GpStatus GdipFillRectangleI(void *graphics, void *brush, int x, int y, int w, int h);
extern GpStatus GdipGetLogFontW(void *font, void *graphics, void *logfont);
extern GpStatus GdipGetFontSize(void *font, float *size);
extern GpStatus GdipGetFontStyle(void *font, int *style);

#define PixelFormat32bppARGB 0x26200A
#define StringFormatFlagsMeasureTrailingSpaces 0x0800
#define StringFormatFlagsNoWrap 0x1000
#define StringFormatFlagsNoClip 0x4000
#define TextRenderingHintAntiAlias 4
#define CombineModeReplace 0
#define CombineModeUnion 2

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
#define LOCK pthread_mutex_lock(&lock)
#define UNLOCK pthread_mutex_unlock(&lock)

/* A private 1x1 graphics to measure and read fonts on, and the string format for measuring and
 * drawing: generic typographic, trailing spaces counted, no wrapping or clipping. */
static void *mgraphics, *mformat;

static void measure_init(void)
{
    void *bmp, *typo;
    int flags;
    if (mgraphics)
        return;
    GdipCreateBitmapFromScan0(1, 1, 0, PixelFormat32bppARGB, NULL, &bmp);
    GdipGetImageGraphicsContext(bmp, &mgraphics);
    GdipStringFormatGetGenericTypographic(&typo);
    GdipCloneStringFormat(typo, &mformat);
    GdipGetStringFormatFlags(mformat, &flags);
    GdipSetStringFormatFlags(mformat, flags | StringFormatFlagsMeasureTrailingSpaces | StringFormatFlagsNoWrap
        | StringFormatFlagsNoClip);
}

static float text_width(void *font, const WCHAR *s, int len)
{
    GpRectF layout = { 0, 0, 0, 0 }, box = { 0, 0, 0, 0 };
    GdipMeasureString(mgraphics, s, len, font, &layout, mformat, &box, NULL, NULL);
    return box.Width;
}

/* ---- regions: lists of disjoint rectangles ---- */
typedef struct { int l, t, r, b; } RC;
typedef struct { int n, cap; RC *r; } RGN;
#define INF 0x3FFFFFFF

static void rgn_add(RGN *g, int l, int t, int r, int b)
{
    if (l >= r || t >= b)
        return;
    if (g->n == g->cap) {
        g->cap = g->cap ? g->cap * 2 : 8;
        g->r = realloc(g->r, g->cap * sizeof(RC));
    }
    g->r[g->n++] = (RC){ l, t, r, b };
}

static void rgn_copy(RGN *dst, const RGN *src)
{
    dst->n = 0;
    for (int i = 0; i < src->n; i++)
        rgn_add(dst, src->r[i].l, src->r[i].t, src->r[i].r, src->r[i].b);
}

/* out = a minus b; out must be another region than a and b */
static void rgn_diff(RGN *out, const RGN *a, const RGN *b)
{
    RGN cur = { 0 }, next = { 0 };
    rgn_copy(&cur, a);
    for (int j = 0; j < b->n; j++) {
        RC c = b->r[j];
        next.n = 0;
        for (int i = 0; i < cur.n; i++) {
            RC p = cur.r[i];
            if (c.l >= p.r || c.r <= p.l || c.t >= p.b || c.b <= p.t) {
                rgn_add(&next, p.l, p.t, p.r, p.b);
                continue;
            }
            int t = p.t > c.t ? p.t : c.t, b2 = p.b < c.b ? p.b : c.b;
            rgn_add(&next, p.l, p.t, p.r, t);
            rgn_add(&next, p.l, b2, p.r, p.b);
            rgn_add(&next, p.l, t, c.l, b2);
            rgn_add(&next, c.r, t, p.r, b2);
        }
        RGN tmp = cur; cur = next; next = tmp;
    }
    rgn_copy(out, &cur);
    free(cur.r);
    free(next.r);
}

static void rgn_and(RGN *out, const RGN *a, const RGN *b)
{
    out->n = 0;
    for (int i = 0; i < a->n; i++)
        for (int j = 0; j < b->n; j++) {
            RC p = a->r[i], c = b->r[j];
            rgn_add(out, p.l > c.l ? p.l : c.l, p.t > c.t ? p.t : c.t, p.r < c.r ? p.r : c.r, p.b < c.b ? p.b : c.b);
        }
}

/* out = a united with the parts of b outside a */
static void rgn_or(RGN *out, const RGN *a, const RGN *b)
{
    RGN d = { 0 };
    rgn_diff(&d, b, a);
    rgn_copy(out, a);
    for (int i = 0; i < d.n; i++)
        rgn_add(out, d.r[i].l, d.r[i].t, d.r[i].r, d.r[i].b);
    free(d.r);
}

static void rgn_xor(RGN *out, const RGN *a, const RGN *b)
{
    RGN d1 = { 0 }, d2 = { 0 };
    rgn_diff(&d1, a, b);
    rgn_diff(&d2, b, a);
    rgn_copy(out, &d1);
    for (int i = 0; i < d2.n; i++)
        rgn_add(out, d2.r[i].l, d2.r[i].t, d2.r[i].r, d2.r[i].b);
    free(d1.r);
    free(d2.r);
}

/* NULLREGION, SIMPLEREGION or COMPLEXREGION */
static int rgn_type(const RGN *g)
{
    return g->n == 0 ? 1 : g->n == 1 ? 2 : 3;
}

/* ---- own GDI objects: brushes and regions ---- */
enum { OBJ_BRUSH = 1, OBJ_REGION = 2 };
typedef struct obj { int kind; struct obj *next; uint32_t argb; RGN rgn; } OBJ;
static OBJ *objects;

static OBJ *own(void *h, int kind)
{
    for (OBJ *o = objects; o; o = o->next)
        if (o == h && (kind == 0 || o->kind == kind))
            return o;
    return NULL;
}

static OBJ *obj_new(int kind)
{
    OBJ *o = calloc(1, sizeof(OBJ));
    o->kind = kind;
    o->next = objects;
    objects = o;
    return o;
}

/* ---- per-HDC state, a small round-robin table ---- */
typedef struct { void *hdc; void *font; uint32_t color; uint32_t align; int bkmode; int hasclip; RGN clip; } DCSTATE;
#define NDC 16
static DCSTATE dcs[NDC];
static int dcnext;

static DCSTATE *dc_get(void *hdc)
{
    for (int i = 0; i < NDC; i++)
        if (dcs[i].hdc == hdc)
            return &dcs[i];
    DCSTATE *d = &dcs[dcnext];
    dcnext = (dcnext + 1) % NDC;
    free(d->clip.r);
    memset(d, 0, sizeof(*d));
    d->hdc = hdc;
    d->bkmode = 2;
    return d;
}

static uint32_t colorref_to_argb(uint32_t c)
{
    return 0xFF000000u | ((c & 0xFF) << 16) | (c & 0xFF00) | ((c >> 16) & 0xFF);
}

/* A graphics on the HDC's bitmap with the HDC's clip rectangles applied. */
static void *dc_graphics(DCSTATE *d)
{
    void *g = NULL;
    if (GdipCreateFromHDC(d->hdc, &g) != 0)
        return NULL;
    if (d->hasclip) {
        if (d->clip.n == 0)
            GdipSetClipRectI(g, 0, 0, 0, 0, CombineModeReplace);
        for (int i = 0; i < d->clip.n; i++) {
            RC c = d->clip.r[i];
            GdipSetClipRectI(g, c.l, c.t, c.r - c.l, c.b - c.t, i == 0 ? CombineModeReplace : CombineModeUnion);
        }
    }
    return g;
}

/* ---- character classes ---- */
static int is_rtl(unsigned c)
{
    return (c >= 0x0590 && c <= 0x08FF) || (c >= 0xFB1D && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFE) || c == 0x200F;
}

static int is_digit(unsigned c)
{
    return (c >= '0' && c <= '9') || c == 0xB2 || c == 0xB3 || c == 0xB9 || (c >= 0x2070 && c <= 0x2089)
        || (c >= 0xFF10 && c <= 0xFF19);
}

/* Neither strong nor a digit: spaces, punctuation, symbols, controls. */
static int is_neutral(unsigned c)
{
    if (c == 0x200E || c == 0x200F)
        return 0;
    if (c < 0x80)
        return !((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'));
    if (c < 0xC0)
        return c != 0xAA && c != 0xB5 && c != 0xBA && !is_digit(c);
    return c == 0xD7 || c == 0xF7 || (c >= 0x2000 && c <= 0x206F && !is_digit(c)) || (c >= 0x20A0 && c <= 0x2BFF)
        || (c >= 0x3000 && c <= 0x303F) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF0F)
        || (c >= 0xFF1A && c <= 0xFF20) || c == 0xFFFC || c == 0xFFFD;
}

static int is_space(unsigned c)
{
    return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == 0xA0 || (c >= 0x2000 && c <= 0x200A) || c == 0x2028
        || c == 0x2029 || c == 0x3000;
}

static int is_cjk(unsigned c)
{
    return (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFF60)
        || (c >= 0xFFE0 && c <= 0xFFE6);
}

static int is_low_surrogate(unsigned c)
{
    return c >= 0xDC00 && c <= 0xDFFF;
}

static int is_mark(unsigned c)
{
    return (c >= 0x0300 && c <= 0x036F) || (c >= 0x0483 && c <= 0x0489)
        || (c >= 0x0591 && c <= 0x05C7 && c != 0x05BE && c != 0x05C0 && c != 0x05C3 && c != 0x05C6)
        || (c >= 0x0610 && c <= 0x061A) || (c >= 0x064B && c <= 0x065F) || c == 0x0670 || (c >= 0x06D6 && c <= 0x06ED
        && c != 0x06DD && c != 0x06DE && c != 0x06E5 && c != 0x06E6 && c != 0x06E9) || (c >= 0x1AB0 && c <= 0x1AFF)
        || (c >= 0x1DC0 && c <= 0x1DFF) || (c >= 0x20D0 && c <= 0x20FF) || (c >= 0xFE20 && c <= 0xFE2F);
}

/* Glyphs that belong to the cluster of the character before them. */
static int is_attached(unsigned c)
{
    return is_low_surrogate(c) || is_mark(c);
}

static int is_zero_width(unsigned c)
{
    return (c >= 0x200B && c <= 0x200F) || c == 0xFEFF;
}

static unsigned mirror(unsigned c)
{
    static const char pairs[] = "()[]{}<>";
    for (int i = 0; pairs[i]; i++)
        if ((unsigned char)pairs[i] == c)
            return (unsigned char)pairs[i ^ 1];
    return c == 0xAB ? 0xBB : c == 0xBB ? 0xAB : c;
}

/* ---- usp10 ---- */
typedef struct { uint32_t f1, f2; } SCRIPT_PROPERTIES;
typedef struct { uint16_t bits; uint16_t state; } SCRIPT_ANALYSIS;
typedef struct { int32_t iCharPos; SCRIPT_ANALYSIS a; } SCRIPT_ITEM;
typedef struct { int32_t du, dv; } GOFFSET;
typedef struct { int32_t abcA; uint32_t abcB; int32_t abcC; } ABC;
#define SA_RTL 0x0400
#define SA_LAYOUTRTL 0x0800
#define SA_LOGICALORDER 0x4000
#define LA_SOFTBREAK 0x01
#define LA_WHITESPACE 0x02
#define LA_CHARSTOP 0x04
#define LA_WORDSTOP 0x08
#define VA_CLUSTERSTART 0x10
#define VA_DIACRITIC 0x20
#define VA_ZEROWIDTH 0x40

/* Glyph arrays run in visual order: right to left for an RTL item. */
static int visual_rtl(const SCRIPT_ANALYSIS *psa)
{
    return (psa->bits & SA_RTL) && !(psa->bits & SA_LOGICALORDER);
}

/* Script 0 undefined, 1 left-to-right text, 2 right-to-left text (complex). */
EXPORT HRESULT ScriptGetProperties(const SCRIPT_PROPERTIES ***ppSp, int *piNumScripts)
{
    static const SCRIPT_PROPERTIES props[3] = { { 0, 0 }, { 0, 0 }, { 1u << 17, 0 } };
    static const SCRIPT_PROPERTIES *table[3] = { &props[0], &props[1], &props[2] };
    if (ppSp)
        *ppSp = table;
    if (piNumScripts)
        *piNumScripts = 3;
    return S_OK;
}

/*
 * Simple bidi: strong right-to-left characters get the odd level, strong left-to-right the even
 * one, digits after right-to-left text the level above it, a separator between two such digits
 * theirs, neutrals the level of the direction both neighbours share, else the paragraph level.
 * Runs of equal level are the items, followed by a terminating item at cInChars.
 */
EXPORT HRESULT ScriptItemize(const WCHAR *pwcInChars, int cInChars, int cMaxItems, const void *psControl,
    const uint16_t *psState, SCRIPT_ITEM *pItems, int *pcItems)
{
    if (!pwcInChars || cInChars <= 0 || cMaxItems < 2 || !pItems)
        return E_INVALIDARG;
    int n = cInChars, base = psState ? (*psState & 0x1F) : 0;
    int lev_l = base + (base & 1), lev_r = base | 1;
    uint8_t *lev = malloc(n), *dir = malloc(n); /* dir: 0 neutral, 'L', 'R' */
    int strong = (base & 1) ? 'R' : 'L';
    for (int i = 0; i < n; i++) {
        unsigned c = pwcInChars[i];
        if (is_rtl(c)) {
            lev[i] = lev_r;
            dir[i] = strong = 'R';
        }
        else if (is_digit(c)) {
            lev[i] = strong == 'R' ? lev_r + 1 : lev_l;
            dir[i] = strong;
        }
        else if (is_neutral(c))
            dir[i] = 0;
        else {
            lev[i] = lev_l;
            dir[i] = strong = 'L';
        }
    }
    for (int i = 1; i + 1 < n; i++)
        if (!dir[i] && pwcInChars[i] < 0x80 && pwcInChars[i] && strchr(",.:/+-", pwcInChars[i]) && is_digit(pwcInChars[i - 1]) && is_digit(pwcInChars[i + 1])
            && lev[i - 1] == lev[i + 1]) {
            lev[i] = lev[i - 1];
            dir[i] = dir[i - 1];
        }
    for (int i = 0; i < n;) {
        if (dir[i]) {
            i++;
            continue;
        }
        int j = i;
        while (j < n && !dir[j])
            j++;
        int before = i > 0 ? dir[i - 1] : ((base & 1) ? 'R' : 'L');
        int after = j < n ? dir[j] : ((base & 1) ? 'R' : 'L');
        int l = before != after ? base : before == 'R' ? lev_r : lev_l;
        for (; i < j; i++)
            lev[i] = l;
    }
    int cnt = 0;
    HRESULT hr = S_OK;
    for (int i = 0; i < n; cnt++) {
        int j = i + 1;
        while (j < n && lev[j] == lev[i])
            j++;
        if (cnt + 1 >= cMaxItems) {
            hr = E_OUTOFMEMORY;
            break;
        }
        pItems[cnt].iCharPos = i;
        pItems[cnt].a.bits = (lev[i] & 1) ? (2 | SA_RTL | SA_LAYOUTRTL) : 1;
        pItems[cnt].a.state = (uint16_t)(((psState ? *psState : 0) & ~0x1F) | lev[i]);
        i = j;
    }
    if (hr == S_OK) {
        pItems[cnt].iCharPos = n;
        pItems[cnt].a.bits = 0;
        pItems[cnt].a.state = 0;
        if (pcItems)
            *pcItems = cnt;
    }
    free(lev);
    free(dir);
    return hr;
}

/* Caret stops, white space, and word starts / soft breaks after white space and around CJK. */
EXPORT HRESULT ScriptBreak(const WCHAR *pwcChars, int cChars, const SCRIPT_ANALYSIS *psa, uint8_t *psla)
{
    if (!pwcChars || cChars <= 0 || !psla)
        return E_INVALIDARG;
    for (int i = 0; i < cChars; i++) {
        unsigned c = pwcChars[i];
        uint8_t a = 0;
        if (!is_attached(c))
            a |= LA_CHARSTOP;
        if (is_space(c))
            a |= LA_WHITESPACE;
        if (i == 0)
            a |= LA_WORDSTOP;
        else if (!is_attached(c) && !is_space(c) && (is_space(pwcChars[i - 1]) || is_cjk(c) || is_cjk(pwcChars[i - 1])))
            a |= LA_SOFTBREAK | LA_WORDSTOP;
        psla[i] = a;
    }
    return S_OK;
}

/* Bidi rule L2: from the highest level down to the lowest odd one, reverse every sequence of runs
 * at that level or above. */
EXPORT HRESULT ScriptLayout(int cRuns, const uint8_t *pbLevel, int *piVisualToLogical, int *piLogicalToVisual)
{
    if (cRuns < 0 || (cRuns > 0 && !pbLevel))
        return E_INVALIDARG;
    int *v = malloc((cRuns + 1) * sizeof(int)), hi = 0, lo = 255;
    for (int i = 0; i < cRuns; i++) {
        v[i] = i;
        if (pbLevel[i] > hi)
            hi = pbLevel[i];
        if (pbLevel[i] < lo)
            lo = pbLevel[i];
    }
    for (int l = hi; l >= (lo | 1); l--)
        for (int i = 0; i < cRuns;) {
            if (pbLevel[v[i]] < l) {
                i++;
                continue;
            }
            int j = i;
            while (j < cRuns && pbLevel[v[j]] >= l)
                j++;
            for (int a = i, b = j - 1; a < b; a++, b--) {
                int t = v[a]; v[a] = v[b]; v[b] = t;
            }
            i = j;
        }
    for (int i = 0; i < cRuns; i++) {
        if (piVisualToLogical)
            piVisualToLogical[i] = v[i];
        if (piLogicalToVisual)
            piLogicalToVisual[v[i]] = i;
    }
    free(v);
    return S_OK;
}

/*
 * One glyph per UTF-16 unit (the unit itself); right-to-left items in visual order with mirrored
 * brackets. Low surrogates and combining marks join the cluster of the character before them.
 */
EXPORT HRESULT ScriptShape(void *hdc, void **psc, const WCHAR *pwcChars, int cChars, int cMaxGlyphs,
    SCRIPT_ANALYSIS *psa, uint16_t *pwOutGlyphs, uint16_t *pwLogClust, uint16_t *psva, int *pcGlyphs)
{
    if (!pwcChars || cChars <= 0 || !psa || !pwOutGlyphs || !pwLogClust || !psva || !pcGlyphs)
        return E_INVALIDARG;
    if (cMaxGlyphs < cChars)
        return E_OUTOFMEMORY;
    int rtl = visual_rtl(psa);
    for (int i = 0; i < cChars; i++) {
        unsigned c = pwcChars[i];
        int g = rtl ? cChars - 1 - i : i;
        pwOutGlyphs[g] = (uint16_t)((psa->bits & SA_RTL) ? mirror(c) : c);
        pwLogClust[i] = (uint16_t)(i > 0 && is_attached(c) ? pwLogClust[i - 1] : g);
        psva[g] = (uint16_t)((is_attached(c) && i > 0 ? 0 : VA_CLUSTERSTART) | (is_mark(c) ? VA_DIACRITIC : 0)
            | (is_zero_width(c) ? VA_ZEROWIDTH : 0));
    }
    *pcGlyphs = cChars;
    return S_OK;
}

/* Measured advances of single characters, per font, in blocks of 256 (-1 = not measured yet). */
typedef struct { void *font; float size; int style; float *blk[256]; } CACHE;

static void cache_free(CACHE *c)
{
    for (int i = 0; i < 256; i++)
        free(c->blk[i]);
    free(c);
}

/* Advance of one cluster (in logical order): width of it twice minus width of it once. */
static float cluster_advance(void *font, CACHE *cache, const WCHAR *s, int len)
{
    WCHAR two[16];
    float *slot = NULL;
    if (len == 1 && cache) {
        float **b = &cache->blk[s[0] >> 8];
        if (!*b) {
            *b = malloc(256 * sizeof(float));
            for (int i = 0; i < 256; i++)
                (*b)[i] = -1;
        }
        slot = &(*b)[s[0] & 0xFF];
        if (*slot >= 0)
            return *slot;
    }
    if (len > 8)
        len = 8;
    memcpy(two, s, len * sizeof(WCHAR));
    memcpy(two + len, s, len * sizeof(WCHAR));
    float w = text_width(font, two, 2 * len) - text_width(font, s, len);
    if (w < 0)
        w = 0;
    if (slot)
        *slot = w;
    return w;
}

/*
 * Collects the cluster whose first glyph (in array order) is at g: for left-to-right arrays the
 * base glyph and the attached ones after it, for right-to-left arrays the attached ones before the
 * base, returned in logical order. Returns the number of glyphs taken.
 */
static int take_cluster(const uint16_t *glyphs, int g, int count, int rtl, WCHAR *out, int *outlen)
{
    int k = 0, end = g;
    if (rtl) {
        while (end < count - 1 && is_attached(glyphs[end]))
            end++;
        for (int i = end; i >= g && k < 8; i--)
            out[k++] = glyphs[i];
    }
    else {
        out[k++] = glyphs[end];
        while (end + 1 < count && is_attached(glyphs[end + 1])) {
            end++;
            if (k < 8)
                out[k++] = glyphs[end];
        }
    }
    *outlen = k;
    return end - g + 1;
}

/* Advances with the selected font's real widths (rounded so their running sum stays exact). */
EXPORT HRESULT ScriptPlace(void *hdc, CACHE **psc, const uint16_t *pwGlyphs, int cGlyphs, const uint16_t *psva,
    SCRIPT_ANALYSIS *psa, int *piAdvance, GOFFSET *pGoffset, ABC *pABC)
{
    if (!pwGlyphs || cGlyphs <= 0 || !psa || !piAdvance)
        return E_INVALIDARG;
    LOCK;
    measure_init();
    void *font = hdc ? dc_get(hdc)->font : NULL;
    if (!font && psc && *psc)
        font = (*psc)->font;
    if (!font) {
        UNLOCK;
        return E_PENDING;
    }
    CACHE *cache = NULL;
    if (psc) {
        float size = 0;
        int style = 0;
        GdipGetFontSize(font, &size);
        GdipGetFontStyle(font, &style);
        if (*psc && ((*psc)->font != font || (*psc)->size != size || (*psc)->style != style)) {
            cache_free(*psc);
            *psc = NULL;
        }
        if (!*psc) {
            *psc = calloc(1, sizeof(CACHE));
            (*psc)->font = font;
            (*psc)->size = size;
            (*psc)->style = style;
        }
        cache = *psc;
    }
    int rtl = visual_rtl(psa);
    double sum = 0;
    long total = 0;
    for (int g = 0; g < cGlyphs;) {
        WCHAR text[8];
        int len, taken = take_cluster(pwGlyphs, g, cGlyphs, rtl, text, &len);
        int base = rtl ? g + taken - 1 : g;
        float w = is_zero_width(text[0]) ? 0 : cluster_advance(font, cache, text, len);
        for (int i = g; i < g + taken; i++)
            piAdvance[i] = 0;
        long before = (long)(sum + 0.5);
        sum += w;
        piAdvance[base] = (int)((long)(sum + 0.5) - before);
        total += piAdvance[base];
        g += taken;
    }
    UNLOCK;
    if (pGoffset)
        memset(pGoffset, 0, cGlyphs * sizeof(GOFFSET));
    if (pABC) {
        pABC->abcA = 0;
        pABC->abcB = (uint32_t)total;
        pABC->abcC = 0;
    }
    return S_OK;
}

/* Draws the glyphs one cluster at a time at their advances, in the DC's text colour, font,
 * alignment and clip. */
EXPORT HRESULT ScriptTextOut(void *hdc, CACHE **psc, int x, int y, unsigned fuOptions, const void *lprc,
    const SCRIPT_ANALYSIS *psa, const WCHAR *pwcReserved, int iReserved, const uint16_t *pwGlyphs, int cGlyphs,
    const int *piAdvance, const int *piJustify, const GOFFSET *pGoffset)
{
    if (!hdc || !psa || (cGlyphs > 0 && (!pwGlyphs || !piAdvance)))
        return E_INVALIDARG;
    LOCK;
    measure_init();
    DCSTATE *d = dc_get(hdc);
    void *font = d->font ? d->font : (psc && *psc ? (*psc)->font : NULL);
    if (!font) {
        UNLOCK;
        return E_PENDING;
    }
    int total = 0;
    for (int g = 0; g < cGlyphs; g++)
        total += piAdvance[g];
    if ((d->align & 6) == 2)
        x -= total;
    else if ((d->align & 6) == 6)
        x -= total / 2;
    void *gr = dc_graphics(d), *brush = NULL;
    if (!gr) {
        UNLOCK;
        return E_INVALIDARG;
    }
    GdipSetTextRenderingHint(gr, TextRenderingHintAntiAlias);
    GdipCreateSolidFill(colorref_to_argb(d->color), &brush);
    int rtl = visual_rtl(psa), px = x;
    for (int g = 0; g < cGlyphs;) {
        WCHAR text[8];
        int len, taken = take_cluster(pwGlyphs, g, cGlyphs, rtl, text, &len);
        int base = rtl ? g + taken - 1 : g;
        if (text[0] != 0xFFFC && !is_space(text[0]) && !is_zero_width(text[0])) {
            GpRectF at = { (float)(px + (pGoffset ? pGoffset[base].du : 0)), (float)(y - (pGoffset ? pGoffset[base].dv : 0)),
                0, 0 };
            GdipDrawString(gr, text, len, font, &at, mformat, brush);
        }
        for (int i = g; i < g + taken; i++)
            px += piAdvance[i];
        g += taken;
    }
    GdipDeleteBrush(brush);
    GdipDeleteGraphics(gr);
    UNLOCK;
    return S_OK;
}

/* Finds the cluster of character cp: its characters [*cs, *ce) and the x range [*left, *left + *w)
 * of its glyphs. */
static void cluster_of(int cp, int cChars, int cGlyphs, const uint16_t *clust, const int *adv, int rtl, int *cs, int *ce,
    int *left, int *w)
{
    int s = cp, e = cp + 1, g0, g1;
    while (s > 0 && clust[s - 1] == clust[cp])
        s--;
    while (e < cChars && clust[e] == clust[cp])
        e++;
    if (rtl) {
        g0 = e < cChars ? clust[e] + 1 : 0;
        g1 = clust[s] + 1;
    }
    else {
        g0 = clust[s];
        g1 = e < cChars ? clust[e] : cGlyphs;
    }
    *cs = s;
    *ce = e;
    *left = 0;
    *w = 0;
    for (int g = 0; g < g1 && g < cGlyphs; g++)
        if (g < g0)
            *left += adv[g];
        else
            *w += adv[g];
}

/* x of a caret position from the run's left edge: the leading edge is the left side of a
 * left-to-right character and the right side of a right-to-left one. */
EXPORT HRESULT ScriptCPtoX(int iCP, int fTrailing, int cChars, int cGlyphs, const uint16_t *pwLogClust,
    const uint16_t *psva, const int *piAdvance, const SCRIPT_ANALYSIS *psa, int *piX)
{
    if (cChars <= 0 || !pwLogClust || !piAdvance || !psa || !piX)
        return E_INVALIDARG;
    int rtl = (psa->bits & SA_RTL) != 0, total = 0;
    for (int g = 0; g < cGlyphs; g++)
        total += piAdvance[g];
    if (iCP < 0)
        *piX = rtl ? total : 0;
    else if (iCP >= cChars)
        *piX = rtl ? 0 : total;
    else {
        int cs, ce, left, w;
        cluster_of(iCP, cChars, cGlyphs, pwLogClust, piAdvance, visual_rtl(psa), &cs, &ce, &left, &w);
        int part = w * (iCP - cs + (fTrailing ? 1 : 0)) / (ce - cs);
        *piX = rtl ? left + w - part : left + part;
    }
    return S_OK;
}

/* The character holding x and whether x lies in its trailing half; before the run (-1, 1), after
 * it (cChars, 0). */
EXPORT HRESULT ScriptXtoCP(int iX, int cChars, int cGlyphs, const uint16_t *pwLogClust, const uint16_t *psva,
    const int *piAdvance, const SCRIPT_ANALYSIS *psa, int *piCP, int *piTrailing)
{
    if (cChars <= 0 || !pwLogClust || !piAdvance || !psa || !piCP || !piTrailing)
        return E_INVALIDARG;
    int rtl = (psa->bits & SA_RTL) != 0, total = 0;
    for (int g = 0; g < cGlyphs; g++)
        total += piAdvance[g];
    if (rtl ? iX >= total : iX < 0) {
        *piCP = -1;
        *piTrailing = 1;
        return S_OK;
    }
    *piCP = cChars;
    *piTrailing = 0;
    if (rtl ? iX < 0 : iX >= total)
        return S_OK;
    for (int i = 0; i < cChars;) {
        int cs, ce, left, w;
        cluster_of(i, cChars, cGlyphs, pwLogClust, piAdvance, visual_rtl(psa), &cs, &ce, &left, &w);
        if (w > 0 && iX >= left && iX < left + w) {
            /* in half pixels from the cluster's leading edge, measured at the pixel's centre */
            long d = rtl ? 2L * (left + w - iX) - 1 : 2L * (iX - left) + 1, q = d * (ce - cs), k = q / (2L * w);
            if (k >= ce - cs)
                k = ce - cs - 1;
            *piCP = cs + (int)k;
            *piTrailing = q - k * 2L * w >= w;
            return S_OK;
        }
        i = ce;
    }
    return S_OK;
}

/* ---- gdi32 ---- */
typedef struct { int32_t left, top, right, bottom; } RECT;

EXPORT void *CreateSolidBrush(uint32_t color)
{
    LOCK;
    OBJ *o = obj_new(OBJ_BRUSH);
    o->argb = colorref_to_argb(color);
    UNLOCK;
    return o;
}

EXPORT void *CreateRectRgn(int l, int t, int r, int b)
{
    LOCK;
    OBJ *o = obj_new(OBJ_REGION);
    rgn_add(&o->rgn, l < r ? l : r, t < b ? t : b, l < r ? r : l, t < b ? b : t);
    UNLOCK;
    return o;
}

EXPORT void *CreateRectRgnIndirect(const RECT *rc)
{
    return rc ? CreateRectRgn(rc->left, rc->top, rc->right, rc->bottom) : NULL;
}

EXPORT int DeleteObject(void *h)
{
    LOCK;
    OBJ *o = own(h, 0);
    if (o) {
        OBJ **p = &objects;
        while (*p != o)
            p = &(*p)->next;
        *p = o->next;
        free(o->rgn.r);
        free(o);
    }
    UNLOCK;
    return o != NULL;
}

/* Unlocked: the DC's clip becomes a copy of the region, or none for NULL. */
static int select_clip(void *hdc, void *hrgn)
{
    OBJ *o = own(hrgn, OBJ_REGION);
    DCSTATE *d = dc_get(hdc);
    if (!hrgn) {
        d->hasclip = 0;
        d->clip.n = 0;
        return 2;
    }
    if (!o)
        return 0;
    d->hasclip = 1;
    rgn_copy(&d->clip, &o->rgn);
    return rgn_type(&d->clip);
}

EXPORT int SelectClipRgn(void *hdc, void *hrgn)
{
    LOCK;
    int r = select_clip(hdc, hrgn);
    UNLOCK;
    return r;
}

/* RGN_AND 1, RGN_OR 2, RGN_XOR 3, RGN_DIFF 4, RGN_COPY 5; a DC without a clip counts as unbounded. */
EXPORT int ExtSelectClipRgn(void *hdc, void *hrgn, int mode)
{
    LOCK;
    if (mode == 5) {
        int r = select_clip(hdc, hrgn);
        UNLOCK;
        return r;
    }
    OBJ *o = own(hrgn, OBJ_REGION);
    DCSTATE *d = dc_get(hdc);
    if (!o || mode < 1 || mode > 4) {
        UNLOCK;
        return 0;
    }
    RGN cur = { 0 }, out = { 0 };
    if (d->hasclip)
        rgn_copy(&cur, &d->clip);
    else
        rgn_add(&cur, -INF, -INF, INF, INF);
    if (mode == 1)
        rgn_and(&out, &cur, &o->rgn);
    else if (mode == 2)
        rgn_or(&out, &cur, &o->rgn);
    else if (mode == 3)
        rgn_xor(&out, &cur, &o->rgn);
    else
        rgn_diff(&out, &cur, &o->rgn);
    d->hasclip = 1;
    rgn_copy(&d->clip, &out);
    free(cur.r);
    free(out.r);
    int r = rgn_type(&d->clip);
    UNLOCK;
    return r;
}

EXPORT int ExcludeClipRect(void *hdc, int l, int t, int r, int b)
{
    LOCK;
    DCSTATE *d = dc_get(hdc);
    RGN cur = { 0 }, cut = { 0 };
    if (d->hasclip)
        rgn_copy(&cur, &d->clip);
    else
        rgn_add(&cur, -INF, -INF, INF, INF);
    rgn_add(&cut, l, t, r, b);
    d->hasclip = 1;
    rgn_diff(&d->clip, &cur, &cut);
    free(cur.r);
    free(cut.r);
    int res = rgn_type(&d->clip);
    UNLOCK;
    return res;
}

/* 1 and a copy of the clip in hrgn, 0 if the DC has none, -1 on error. */
EXPORT int GetClipRgn(void *hdc, void *hrgn)
{
    LOCK;
    OBJ *o = own(hrgn, OBJ_REGION);
    DCSTATE *d = dc_get(hdc);
    int r = !o ? -1 : d->hasclip ? 1 : 0;
    if (r == 1)
        rgn_copy(&o->rgn, &d->clip);
    UNLOCK;
    return r;
}

/* A region selects the clip; anything else not of this library is taken for a font. */
EXPORT void *SelectObject(void *hdc, void *h)
{
    LOCK;
    void *prev;
    if (own(h, OBJ_REGION))
        prev = (void *)(intptr_t)select_clip(hdc, h);
    else if (own(h, OBJ_BRUSH))
        prev = NULL;
    else {
        DCSTATE *d = dc_get(hdc);
        prev = d->font;
        d->font = h;
    }
    UNLOCK;
    return prev;
}

EXPORT uint32_t SetTextColor(void *hdc, uint32_t color)
{
    LOCK;
    DCSTATE *d = dc_get(hdc);
    uint32_t prev = d->color;
    d->color = color;
    UNLOCK;
    return prev;
}

EXPORT uint32_t SetTextAlign(void *hdc, uint32_t mode)
{
    LOCK;
    DCSTATE *d = dc_get(hdc);
    uint32_t prev = d->align;
    d->align = mode;
    UNLOCK;
    return prev;
}

EXPORT int SetBkMode(void *hdc, int mode)
{
    LOCK;
    DCSTATE *d = dc_get(hdc);
    int prev = d->bkmode;
    d->bkmode = mode;
    UNLOCK;
    return prev;
}

/* HFONT -> LOGFONTW (92 bytes), the layout of the edit box's LOGFONT. */
EXPORT intptr_t GetObject(void *h, int cb, void *pv)
{
    uint8_t lf[92];
    if (!pv)
        return sizeof(lf);
    LOCK;
    if (own(h, 0)) {
        UNLOCK;
        return 0;
    }
    measure_init();
    GpStatus s = GdipGetLogFontW(h, mgraphics, lf);
    UNLOCK;
    if (s != 0)
        return 0;
    memcpy(pv, lf, cb < (int)sizeof(lf) ? cb : (int)sizeof(lf));
    return cb < (int)sizeof(lf) ? cb : (int)sizeof(lf);
}

EXPORT void *GetStockObject(int i)
{
    return NULL;
}

/* ---- user32 drawing ---- */
static int fill(void *hdc, int l, int t, int r, int b, uint32_t argb)
{
    if (l >= r || t >= b)
        return 1;
    void *g = dc_graphics(dc_get(hdc)), *brush = NULL;
    if (!g)
        return 0;
    GdipCreateSolidFill(argb, &brush);
    GdipFillRectangleI(g, brush, l, t, r - l, b - t);
    GdipDeleteBrush(brush);
    GdipDeleteGraphics(g);
    return 1;
}

static int frame(void *hdc, const RECT *rc, uint32_t argb)
{
    if (rc->left >= rc->right || rc->top >= rc->bottom)
        return 1;
    fill(hdc, rc->left, rc->top, rc->right, rc->top + 1, argb);
    fill(hdc, rc->left, rc->bottom - 1, rc->right, rc->bottom, argb);
    fill(hdc, rc->left, rc->top, rc->left + 1, rc->bottom, argb);
    return fill(hdc, rc->right - 1, rc->top, rc->right, rc->bottom, argb);
}

/* Right and bottom edges excluded, as on Windows. */
EXPORT int FillRect(void *hdc, const RECT *rc, void *hbr)
{
    LOCK;
    OBJ *o = own(hbr, OBJ_BRUSH);
    int r = o && rc ? fill(hdc, rc->left, rc->top, rc->right, rc->bottom, o->argb) : 0;
    UNLOCK;
    return r;
}

EXPORT int FrameRect(void *hdc, const RECT *rc, void *hbr)
{
    LOCK;
    OBJ *o = own(hbr, OBJ_BRUSH);
    int r = o && rc ? frame(hdc, rc, o->argb) : 0;
    UNLOCK;
    return r;
}

EXPORT int DrawFocusRect(void *hdc, const RECT *rc)
{
    LOCK;
    int r = rc ? frame(hdc, rc, 0xFF808080u) : 0;
    UNLOCK;
    return r;
}

EXPORT int InflateRect(RECT *rc, int dx, int dy)
{
    if (!rc)
        return 0;
    rc->left -= dx;
    rc->top -= dy;
    rc->right += dx;
    rc->bottom += dy;
    return 1;
}

/* ---- user32: cursors, caret, settings ---- */
static void *cursor;

EXPORT void *SetCursor(void *h)
{
    void *prev = cursor;
    cursor = h;
    return prev;
}

EXPORT void *CreateIconIndirect(void *info)
{
    return NULL;
}

EXPORT int GetIconInfo(void *icon, void *info)
{
    return 0;
}

/* Under Mono an HICON from Bitmap.GetHicon is a libgdiplus image. */
EXPORT int DestroyIcon(void *icon)
{
    return icon && GdipDisposeImage(icon) == 0;
}

/* The BOOL settings read here (e.g. SPI_GETMOUSEVANISH) are all off. */
EXPORT int SystemParametersInfoW(unsigned action, unsigned param, void *pv, unsigned winIni)
{
    if (pv)
        *(uint32_t *)pv = 0;
    return 1;
}

/* No system caret is drawn. */
EXPORT int CreateCaret(void *hwnd, void *hbm, int w, int h)
{
    return 1;
}

EXPORT int DestroyCaret(void)
{
    return 1;
}

EXPORT int ShowCaret(void *hwnd)
{
    return 1;
}

EXPORT int HideCaret(void *hwnd)
{
    return 1;
}

EXPORT int SetCaretPos(int x, int y)
{
    return 1;
}

/* ---- user32: windows. Mono's windows live in managed code, out of reach from here: messages,
 * positions and animations are not done (0 = not handled / failed), and no window holds the
 * clipboard open. ---- */
EXPORT intptr_t SendMessageW(void *hwnd, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    return 0;
}

EXPORT int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    return 0;
}

EXPORT int AnimateWindow(void *hwnd, uint32_t time, uint32_t flags)
{
    return 0;
}

EXPORT void *GetOpenClipboardWindow(void)
{
    return NULL;
}

EXPORT int GetWindowTextW(void *hwnd, WCHAR *buf, int max)
{
    if (buf && max > 0)
        buf[0] = 0;
    return 0;
}

/* ---- imm32: no input method, so no input context ---- */
EXPORT void *ImmGetContext(void *hwnd)
{
    return NULL;
}

EXPORT int ImmReleaseContext(void *hwnd, void *himc)
{
    return 1;
}

EXPORT void *ImmAssociateContext(void *hwnd, void *himc)
{
    return NULL;
}

EXPORT int ImmSetOpenStatus(void *himc, int open)
{
    return 0;
}

EXPORT int ImmGetOpenStatus(void *himc)
{
    return 0;
}

EXPORT int ImmGetConversionStatus(void *himc, uint32_t *conv, uint32_t *sent)
{
    if (conv)
        *conv = 0;
    if (sent)
        *sent = 0;
    return 0;
}

EXPORT int ImmSetConversionStatus(void *himc, uint32_t conv, uint32_t sent)
{
    return 0;
}

EXPORT int ImmSetCompositionFontW(void *himc, void *lf)
{
    return 0;
}

EXPORT int ImmSetCandidateWindow(void *himc, void *form)
{
    return 0;
}

EXPORT int ImmSetCompositionWindow(void *himc, void *form)
{
    return 0;
}

EXPORT int32_t ImmGetCompositionStringW(void *himc, uint32_t index, void *buf, uint32_t len)
{
    return 0;
}
