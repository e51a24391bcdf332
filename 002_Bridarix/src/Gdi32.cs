/*
 * Win32 interop declarations for native drawing and text: structures laid out to match native
 * ones, window-message and style constants, and P/Invoke entry points into gdi32.dll and
 * user32.dll gathered in the Gdi32 class. GetLogFont is the only method with a body; it wraps
 * GetObject to read a font handle into a managed LOGFONT. Win32 expects handles from
 * CreateSolidBrush and CreateRectRgn to be freed with DeleteObject, and objects swapped out by
 * SelectObject to be selected back.
 */
using System;



using System.Runtime.InteropServices;

/// <summary>
/// Win32 requires cbSize to be set to the structure's size before the structure goes to
/// GetCursorInfo. Even without a StructLayout attribute, a C# struct is laid out sequentially.
/// </summary>
public struct CURSORINFO
{
    public Int32 cbSize;
    public Int32 flags;
    public IntPtr hCursor;
    public POINT ptScreenPos;
}

/// <summary>
/// Field order must match the native script item: a character position followed by its analysis.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ScriptItem
{
    public int iCharPos;
    public ScriptAnalysis analysis;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct LOGFONT
{
    public int lfHeight;
    public int lfWidth;
    public int lfEscapement;
    public int lfOrientation;
    public int lfWeight;
    public byte lfItalic;
    public byte lfUnderline;
    public byte lfStrikeOut;
    public byte lfCharSet;
    public byte lfOutPrecision;
    public byte lfClipPrecision;
    public byte lfQuality;
    public byte lfPitchAndFamily;
    /// <summary>
    /// With the Unicode charset, lfFaceName marshals as 32 inline UTF-16 characters. The const
    /// LF_FACESIZE is static and takes no space in the marshaled layout.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = LF_FACESIZE)]
    public string lfFaceName;
    const int LF_FACESIZE = 32;
}

/// <summary>
/// Bits combine: Shift with the left mouse button gives 0x05, and Ctrl with it gives 0x09.
/// </summary>
[Flags]
enum KeyState
{
    LeftMouse = 0x00000001,
    RightMouse = 0x00000002,
    ShiftKey = 0x00000004,
    CtrlKey = 0x00000008,
    MiddleMouse = 0x00000010,
    AltKey = 0x00000020
}

public struct WS
{
    internal const int WS_EX_TRANSPARENT = 0x00000020;
    internal const int WS_EX_TOOLWINDOW = 0x00000080;
    internal const int WS_EX_LAYERED = 0x00080000;
    internal const int WS_EX_NOACTIVATE = 0x08000000;
}



/// <summary>
/// idFrom is UIntPtr, so its size follows the process pointer size and keeps this header matching
/// the native one on 32-bit and 64-bit.
/// </summary>
public struct NMHDR
{
    public IntPtr hwndFrom;
    public UIntPtr idFrom;
    public uint code;
}

public struct CHARRANGE
{
    public int cpMin;
    public int cpMax;
}

/// <summary>
/// lpstrText points to a buffer the caller allocates, large enough for cpMax - cpMin characters
/// plus a terminator; a range from 5 to 10 needs 6.
/// </summary>
public struct TEXTRANGE
{
    public CHARRANGE chrg;
    public IntPtr lpstrText;
}


//
// WM_* messages
//
public enum WM
{
    WM_CREATE = 1,
    WM_DESTROY = 2,
    WM_MOVE = 3,
    WM_SIZE = 5,
    WM_SETFOCUS = 7,
    WM_KILLFOCUS = 8,
    WM_SETREDRAW = 11,
    WM_GETTEXT = 13,
    WM_GETTEXTLENGTH = 14,
    WM_PAINT = 15,
    WM_ERASEBKGND = 20,
    WM_SETCURSOR = 32,
    WM_MOUSEACTIVATE = 33,
    WM_GETOBJECT = 61,
    WM_WINDOWPOSCHANGING = 70,
    WM_WINDOWPOSCHANGED = 71,
    WM_INPUTLANGCHANGE = 81,
    WM_STYLECHANGING = 124,
    WM_STYLECHANGED = 125,
    WM_NCCREATE = 129,
    WM_NCCALCSIZE = 131,
    WM_NCHITTEST = 132,
    WM_NCPAINT = 133,
    WM_GETDLGCODE = 135,
    WM_NCMOUSEMOVE = 160,
    WM_NCXBUTTONDBLCLK = 173,


    EM_GETSEL = 176,
    EM_SETSEL = 177,
    EM_GETLINECOUNT = 186,
    EM_LINEINDEX = 187,
    EM_REPLACESEL = 194,
    EM_LINEFROMCHAR = 201,
    EM_GETFIRSTVISIBLELINE = 206,
    EM_POSFROMCHAR = 214,


    WM_KEYDOWN = 256,
    WM_KEYUP = 257,
    WM_CHAR = 258,
    WM_DEADCHAR = 259,
    WM_SYSKEYDOWN = 260,
    WM_SYSKEYUP = 261,
    WM_SYSCHAR = 262,
    WM_SYSDEADCHAR = 263,
    WM_UNICHAR = 0x0109,

    WM_MOUSEMOVE = 0x0200,
    WM_LBUTTONDOWN = 0x0201,
    WM_LBUTTONUP = 0x0202,
    WM_LBUTTONDBLCLK = 0x0203,
    WM_RBUTTONDOWN = 0x0204,
    WM_RBUTTONUP = 0x0205,
    WM_RBUTTONDBLCLK = 0x0206,
    WM_MBUTTONDOWN = 0x0207,
    WM_MBUTTONUP = 0x0208,
    WM_MBUTTONDBLCLK = 0x0209,
    WM_MOUSEWHEEL = 0x020A,
    WM_MOUSELEAVE = 0x02A3,
    WM_CUT = 0x0300,
    WM_COPY = 0x0301,
    WM_PASTE = 0x0302,



    WM_USER = 0x0400,
    /// <summary>
    /// Offsets are added to WM_USER (0x0400), so EM_EXGETSEL is 0x0400 + 52 = 1076 (0x434).
    /// </summary>
    EM_EXGETSEL = (WM_USER + 52),
    EM_EXLIMITTEXT = (WM_USER + 53),
    EM_EXLINEFROMCHAR = (WM_USER + 54),
    EM_EXSETSEL = (WM_USER + 55),
    EM_GETCHARFORMAT = (WM_USER + 58),
    EM_SETBKGNDCOLOR = (WM_USER + 67),
    EM_SETEVENTMASK = (WM_USER + 69),
    EM_SETOLECALLBACK = (WM_USER + 70),
    EM_STREAMOUT = (WM_USER + 74),
    EM_GETTEXTRANGE = (WM_USER + 75),
    EM_SETOPTIONS = (WM_USER + 77),
    EM_AUTOURLDETECT = (WM_USER + 91),
    EM_GETLANGOPTIONS = (WM_USER + 121),
    EM_SETZOOM = (WM_USER + 225),

    /// <summary>
    /// These add 0x2000 to the base message numbers, so OCM_NOTIFY is 0x204E.
    /// </summary>
    OCM_COMMAND = 0x2000 + 0x0111,
    OCM_NOTIFY = 0x2000 + 0x004E

}

/// <summary>
/// A glyph's full advance is AbcA + AbcB + AbcC, where A and C may be negative; A = -1, B = 10, C =
/// 2 gives 11. Adding the int parts to the uint AbcB yields a long in C#.
/// </summary>
public struct ABC
{
    public int AbcA;
    public uint AbcB;
    public int AbcC;
};

public class Gdi32
{
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr GetObject(IntPtr hgdiobj, int cbBuffer, IntPtr lpvObject);
    /// <summary>
    /// Allocates an unmanaged buffer the size of LOGFONT, lets GetObject fill it, copies it into lf
    /// and frees the buffer. GetObject's result is returned unchanged so callers can check it.
    /// </summary>
    public static IntPtr GetLogFont(IntPtr hFont, out LOGFONT lf)
    {
        IntPtr ps = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LOGFONT)));
        IntPtr pr = GetObject(hFont, Marshal.SizeOf(typeof(LOGFONT)), ps);
        lf = (LOGFONT)Marshal.PtrToStructure(ps, typeof(LOGFONT));
        Marshal.FreeHGlobal(ps);
        return pr;
    }

    /// <summary>
    /// SelectObject returns the object it replaces, which is kept so it can be selected back before
    /// the new object is deleted.
    /// </summary>
    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

    public const int TA_RIGHT = 2;
    [DllImport("gdi32.dll")]
    public static extern uint SetTextAlign(IntPtr hdc, uint fMode);

    /// <summary>
    /// crColor is a COLORREF laid out as 0x00BBGGRR, so pure red is 0x000000FF and pure blue is
    /// 0x00FF0000.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern uint SetTextColor(IntPtr hdc, Int32 crColor);

    public const int TRANSPARENT = 1;
    public const int OPAQUE = 2;
    public static class SetBkModeType
    {
        public const int TRANSPARENT = 1, OPAQUE = 2;
    }
    [DllImport("gdi32.dll")]
    public static extern int SetBkMode(IntPtr hdc, int iBkMode);

    /// <summary>
    /// The returned brush handle belongs to the caller and is released with DeleteObject.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateSolidBrush(int crColor);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr hObject);

    [DllImport("gdi32.dll")]
    public static extern int ExcludeClipRect(IntPtr hdc, int nLeftRect, int nTopRect, int nRightRect, int nBottomRect);

    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect);

    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateRectRgnIndirect([In] ref RECT lprc);
    [DllImport("gdi32.dll")]
    public static extern int ExtSelectClipRgn(IntPtr hdc, IntPtr hrgn, int fnMode);

    /// <summary>
    /// SelectClipRgn copies the region into the device context, so the caller still owns hrgn and
    /// deletes it. GetClipRgn instead needs an existing region handle to write into.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern int SelectClipRgn(IntPtr hdc, IntPtr hrgn);

    [DllImport("gdi32.dll")]
    public static extern int GetClipRgn(IntPtr hdc, IntPtr hrgn);

    /// <summary>
    /// RGN_MIN and RGN_MAX alias the first and last styles, bounding the valid range 1 to 5.
    /// </summary>
    public enum CombineRgnStyles
    {
        RGN_AND = 1,
        RGN_OR = 2,
        RGN_XOR = 3,
        RGN_DIFF = 4,
        RGN_COPY = 5,
        RGN_MIN = RGN_AND,
        RGN_MAX = RGN_COPY
    }

    [DllImport("gdi32.dll")]
    public static extern IntPtr GetStockObject(StockObjects o);

    /// <summary>
    /// Values count up from 0 through NULL_PEN (8), skip 9 and restart at 10, so DC_PEN ends at 19.
    /// Stock objects must not be deleted.
    /// </summary>
    public enum StockObjects
    {
        WHITE_BRUSH = 0,
        LTGRAY_BRUSH,
        GRAY_BRUSH,
        DKGRAY_BRUSH,
        BLACK_BRUSH,
        NULL_BRUSH,
        HOLLOW_BRUSH = NULL_BRUSH,
        WHITE_PEN,
        BLACK_PEN,
        NULL_PEN,
        OEM_FIXED_FONT = 10,
        ANSI_FIXED_FONT,
        ANSI_VAR_FONT,
        SYSTEM_FONT,
        DEVICE_DEFAULT_FONT,
        DEFAULT_PALETTE,
        SYSTEM_FIXED_FONT,
        DEFAULT_GUI_FONT,
        DC_BRUSH,
        DC_PEN,
    }

    [DllImport("user32.dll")]
    public static extern bool DrawFocusRect(IntPtr hdc, [In] ref RECT lprc);

    [DllImport("user32.dll")]
    public static extern int FrameRect(IntPtr hdc, [In] ref RECT lprc, IntPtr hbr);

    /// <summary>
    /// Positive dx and dy grow the rectangle on both sides, so left 10 and right 20 with dx 2
    /// becomes 8 to 22.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool InflateRect(ref RECT lprc, int dx, int dy);

    /// <summary>
    /// FillRect paints up to but not including the right and bottom edges.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int FillRect(
    IntPtr hdc,           // handle to device context 
            [In] ref RECT lprc,  // rectangle 
            IntPtr hbr            // handle to brush 
        );
}
public struct GOffset
{
    int du;
    int dv;
}
public struct USPErrors
{
    /// <summary>
    /// Stored as a signed int so it compares directly with int results without a cast.
    /// </summary>
    public const int USP_E_SCRIPT_NOT_IN_FONT = -2147220992;


}
