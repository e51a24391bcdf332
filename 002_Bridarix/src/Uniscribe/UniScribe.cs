/*
 * Bit-field structs and P/Invoke wrappers for Uniscribe (usp10.dll), the Windows library the edit
 * box uses to itemize, shape, place and draw text. Each struct copies a native layout field for
 * field, and its flag properties read or write single bits or bit ranges of one integer field
 * through BitField. The UniScribe wrappers call the private imports and widen each 32-bit HRESULT
 * to IntPtr, so results compare with the HRESULT fields. The calls run in Uniscribe's order:
 * ScriptItemize splits text into items, ScriptShape turns an item into glyphs, ScriptPlace
 * measures them, and ScriptTextOut, ScriptCPtoX and ScriptXtoCP use what shaping and placing
 * returned.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// SCRIPT_STATE: the bidi state of a run. Bits as in usp10.h, least significant first.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ScriptState
{
    /// <summary>
    /// Holds every SCRIPT_STATE bit: the embedding level in bits 0-4, then one flag per bit from 5
    /// to 12.
    /// </summary>
    public ushort field1;

    /// <summary>
    /// Embedding level 0-31, odd levels are right-to-left.
    /// </summary>
    public ushort uBIDILevel
    {
        get { return BitField.getfield(field1, 0, 5); }
        // The setter writes field1 in place, so it changes only the struct variable it is called
        // on; setting it on a copy, such as a value read from a property, leaves the original
        // untouched.
        set { BitField.setfield(ref field1, 0, 5, value); }
    }
    public bool fOverrideDirection { get { return BitField.getbit(field1, 5); } set { BitField.setbit(ref field1, 5, value); } }
    public bool fInhibitSymSwap { get { return BitField.getbit(field1, 6); } set { BitField.setbit(ref field1, 6, value); } }
    public bool fCharShape { get { return BitField.getbit(field1, 7); } set { BitField.setbit(ref field1, 7, value); } }
    public bool fDigitSubstitute { get { return BitField.getbit(field1, 8); } set { BitField.setbit(ref field1, 8, value); } }
    public bool fInhibitLigate { get { return BitField.getbit(field1, 9); } set { BitField.setbit(ref field1, 9, value); } }
    public bool fDisplayZWG { get { return BitField.getbit(field1, 10); } set { BitField.setbit(ref field1, 10, value); } }
    public bool fArabicNumContext { get { return BitField.getbit(field1, 11); } set { BitField.setbit(ref field1, 11, value); } }
    public bool fGcpClusters { get { return BitField.getbit(field1, 12); } set { BitField.setbit(ref field1, 12, value); } }
}

/// <summary>
/// SCRIPT_ANALYSIS: what ScriptItemize found for one item (4 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ScriptAnalysis
{
    /// <summary>
    /// Field order must stay as SCRIPT_ANALYSIS declares it, a 16-bit word of bits followed by
    /// SCRIPT_STATE, or the 4-byte native layout no longer matches.
    /// </summary>
    public ushort field1;
    public ScriptState state;

    /// <summary>
    /// Index into the ScriptGetProperties table.
    /// </summary>
    public ushort eScript
    {
        // Ten bits, so values 0-1023.
        get { return BitField.getfield(field1, 0, 10); }
        set { BitField.setfield(ref field1, 0, 10, value); }
    }
    /// <summary>
    /// Bits 10-15 of the same word hold the six direction and linking flags.
    /// </summary>
    public bool fRTL { get { return BitField.getbit(field1, 10); } set { BitField.setbit(ref field1, 10, value); } }
    public bool fLayoutRTL { get { return BitField.getbit(field1, 11); } set { BitField.setbit(ref field1, 11, value); } }
    public bool fLinkBefore { get { return BitField.getbit(field1, 12); } set { BitField.setbit(ref field1, 12, value); } }
    public bool fLinkAfter { get { return BitField.getbit(field1, 13); } set { BitField.setbit(ref field1, 13, value); } }
    public bool fLogicalOrder { get { return BitField.getbit(field1, 14); } set { BitField.setbit(ref field1, 14, value); } }
    public bool fNoGlyphIndex { get { return BitField.getbit(field1, 15); } set { BitField.setbit(ref field1, 15, value); } }
}

/// <summary>
/// POINT.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct POINT
{
    /// <summary>
    /// x before y, both 32-bit, as in the Win32 POINT.
    /// </summary>
    public int x;
    public int y;

    public POINT(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

/// <summary>
/// RECT: left, top, right and bottom edges.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct RECT
{
    /// <summary>
    /// Edges, not a size: new Rectangle(10, 20, 30, 40) becomes Left 10, Top 20, Right 40, Bottom
    /// 60.
    /// </summary>
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;

    public RECT(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public RECT(System.Drawing.Rectangle r)
        : this(r.Left, r.Top, r.Right, r.Bottom)
    {
    }
}

namespace Uniscribe
{
    /// <summary>
    /// SCRIPT_CONTROL (4 bytes); the edit box leaves it all zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ScriptControl
    {
        /// <summary>
        /// All bits zero means default itemizing, with no overrides.
        /// </summary>
        public uint field1;
    }

    /// <summary>
    /// SCRIPT_LOGATTR: break properties of one character.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ScriptLogAttr
    {
        /// <summary>
        /// One byte per character; ScriptBreak writes cChars of these through its pointer.
        /// </summary>
        public byte field1;

        public bool fSoftBreak { get { return BitField.getbit(field1, 0); } set { BitField.setbit(ref field1, 0, value); } }
        public bool fWhiteSpace { get { return BitField.getbit(field1, 1); } set { BitField.setbit(ref field1, 1, value); } }
        public bool fCharStop { get { return BitField.getbit(field1, 2); } set { BitField.setbit(ref field1, 2, value); } }
        public bool fWordStop { get { return BitField.getbit(field1, 3); } set { BitField.setbit(ref field1, 3, value); } }
        public bool fInvalid { get { return BitField.getbit(field1, 4); } set { BitField.setbit(ref field1, 4, value); } }
    }

    /// <summary>
    /// SCRIPT_VISATTR: visual properties of one glyph.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ScriptVisAttr
    {
        /// <summary>
        /// Read-only here: uJustification takes bits 0-3 and the flags bits 4-6.
        /// </summary>
        public ushort field1;

        public ushort uJustification { get { return BitField.getfield(field1, 0, 4); } }
        public bool fClusterStart { get { return BitField.getbit(field1, 4); } }
        public bool fDiacritic { get { return BitField.getbit(field1, 5); } }
        public bool fZeroWidth { get { return BitField.getbit(field1, 6); } }
    }

    /// <summary>
    /// SCRIPT_PROPERTIES: what a script needs, read from the table ScriptGetProperties returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ScriptProperties
    {
        /// <summary>
        /// field1 packs langid (bits 0-15), four flags (16-19) and bCharSet (20-27); field2 holds
        /// the remaining SCRIPT_PROPERTIES bits, which no property reads.
        /// </summary>
        public uint field1;
        public uint field2;

        public uint langid { get { return BitField.getfield(field1, 0, 16); } }
        public bool fNumeric { get { return BitField.getbit(field1, 16); } }
        public bool fComplex { get { return BitField.getbit(field1, 17); } }
        public bool fNeedsWordBreaking { get { return BitField.getbit(field1, 18); } }
        public bool fNeedsCaretInfo { get { return BitField.getbit(field1, 19); } }
        public uint bCharSet { get { return BitField.getfield(field1, 20, 8); } }
    }

    /// <summary>
    /// The HRESULTs the edit box compares Uniscribe results with (sign-extended to IntPtr).
    /// </summary>
    public static class HRESULT
    {
        public static readonly IntPtr S_OK = IntPtr.Zero;
        /// <summary>
        /// 0x8007000E does not fit an int, so the unchecked cast makes it negative; IntPtr then
        /// sign-extends it just as the wrappers do, keeping the comparison true on 64-bit
        /// processes.
        /// </summary>
        public static readonly IntPtr E_OUTOFMEMORY = new IntPtr(unchecked((int)0x8007000E));
    }

    /// <summary>
    /// The usp10.dll functions the edit box lays text out with. Each returns its HRESULT as an
    /// IntPtr, sign-extended, so it compares with the HRESULT fields.
    /// </summary>
    public static unsafe class UniScribe
    {
        private const string Usp10 = "usp10.dll";

        /// <summary>
        /// ppSp receives a pointer to usp10's own table of property pointers and piNumScripts its
        /// length; ScriptAnalysis.eScript indexes this table.
        /// </summary>
        public static IntPtr ScriptGetProperties(ScriptProperties*** ppSp, ref int piNumScripts)
        {
            // The int-to-IntPtr cast sign-extends, so a negative HRESULT stays negative.
            return (IntPtr)NativeMethods.ScriptGetProperties(ppSp, ref piNumScripts);
        }

        /// <summary>
        /// Writes the items and one terminating item after them; pcItems gets the real count.
        /// </summary>
        public static IntPtr ScriptItemize(string pwcInChars, int cInChars, int cMaxItems, ref ScriptControl psControl,
            ref ScriptState psState, ScriptItem[] pItems, ref uint pcItems)
        {
            // pItems needs room for the terminating item as well, so cMaxItems counts it; with too
            // little room the result is E_OUTOFMEMORY.
            return (IntPtr)NativeMethods.ScriptItemize(pwcInChars, cInChars, cMaxItems, ref psControl, ref psState, pItems, ref pcItems);
        }

        /// <summary>
        /// psla is a pointer so the caller can pass any buffer holding cChars entries, such as a
        /// pinned or stack-allocated one.
        /// </summary>
        public static IntPtr ScriptBreak(string pwcChars, int cChars, ref ScriptAnalysis psa, ScriptLogAttr* psla)
        {
            return (IntPtr)NativeMethods.ScriptBreak(pwcChars, cChars, ref psa, psla);
        }

        /// <summary>
        /// From one level per run, fills piVisualToLogical with the run order for display; levels
        /// {0, 1, 1} give {0, 2, 1}, the two right-to-left runs swapped. IntPtr.Zero skips the
        /// logical-to-visual map.
        /// </summary>
        public static IntPtr ScriptLayout(int cRuns, byte[] pbLevel, int[] piVisualToLogical, IntPtr piLogicalToVisual)
        {
            return (IntPtr)NativeMethods.ScriptLayout(cRuns, pbLevel, piVisualToLogical, piLogicalToVisual);
        }

        /// <summary>
        /// psc is the font's script cache, made by the first call and reused by later ones.
        /// pwLogClust gets one entry per character, the glyph arrays up to cMaxGlyphs, and pcGlyphs
        /// the glyph count; too few slots give E_OUTOFMEMORY.
        /// </summary>
        public static IntPtr ScriptShape(IntPtr hdc, ref IntPtr psc, string pwcChars, int cChars, int cMaxGlyphs,
            ref ScriptAnalysis psa, ushort[] pwOutGlyphs, ushort[] pwLogClust, ScriptVisAttr[] psva, ref uint pcGlyphs)
        {
            return (IntPtr)NativeMethods.ScriptShape(hdc, ref psc, pwcChars, cChars, cMaxGlyphs, ref psa, pwOutGlyphs, pwLogClust, psva, ref pcGlyphs);
        }

        /// <summary>
        /// Takes the glyphs and visual attributes from ScriptShape and fills one advance and one
        /// offset per glyph, plus the ABC widths of the whole run.
        /// </summary>
        public static IntPtr ScriptPlace(IntPtr hdc, ref IntPtr psc, ushort[] pwGlyphs, uint cGlyphs, ScriptVisAttr[] psva,
            ref ScriptAnalysis psa, int[] piAdvance, GOffset[] pGoffset, ref ABC pABC)
        {
            return (IntPtr)NativeMethods.ScriptPlace(hdc, ref psc, pwGlyphs, cGlyphs, psva, ref psa, piAdvance, pGoffset, ref pABC);
        }

        /// <summary>
        /// Pointers let a caller pass a slice of the glyph, advance and offset arrays, for example
        /// only the glyphs from some index onward.
        /// </summary>
        public static IntPtr ScriptTextOut(IntPtr hdc, ref IntPtr psc, int x, int y, uint fuOptions, IntPtr lprc,
            ref ScriptAnalysis psa, IntPtr pwcReserved, int iReserved, ushort* pwGlyphs, uint cGlyphs, int* piAdvance,
            IntPtr piJustify, GOffset* pGoffset)
        {
            return (IntPtr)NativeMethods.ScriptTextOut(hdc, ref psc, x, y, fuOptions, lprc, ref psa, pwcReserved, iReserved,
                pwGlyphs, cGlyphs, piAdvance, piJustify, pGoffset);
        }

        /// <summary>
        /// Gives the x offset within the run of the leading edge of character iCP, or its trailing
        /// edge when fTrailing is nonzero, from the ScriptShape and ScriptPlace outputs.
        /// </summary>
        public static IntPtr ScriptCPtoX(int iCP, int fTrailing, int cChars, uint cGlyphs, ushort[] pwLogClust,
            ScriptVisAttr[] psva, int[] piAdvance, ref ScriptAnalysis psa, out int piX)
        {
            return (IntPtr)NativeMethods.ScriptCPtoX(iCP, fTrailing, cChars, cGlyphs, pwLogClust, psva, piAdvance, ref psa, out piX);
        }

        /// <summary>
        /// The inverse of ScriptCPtoX: the character at iX, with piTrailing telling which half of
        /// it iX fell in.
        /// </summary>
        public static IntPtr ScriptXtoCP(int iX, int cChars, uint cGlyphs, ushort[] pwLogClust, ScriptVisAttr[] psva,
            int[] piAdvance, ref ScriptAnalysis psa, out int piCP, out int piTrailing)
        {
            return (IntPtr)NativeMethods.ScriptXtoCP(iX, cChars, cGlyphs, pwLogClust, psva, piAdvance, ref psa, out piCP, out piTrailing);
        }

        /// <summary>
        /// The imports as usp10.h declares them (HRESULT is a 32-bit int).
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// These return the raw 32-bit HRESULT; only the public wrappers widen it.
            /// </summary>
            [DllImport(Usp10)]
            public static extern int ScriptGetProperties(ScriptProperties*** ppSp, ref int piNumScripts);

            /// <summary>
            /// CharSet.Unicode marshals the string as UTF-16, the only text form the Script* calls
            /// take.
            /// </summary>
            [DllImport(Usp10, CharSet = CharSet.Unicode)]
            public static extern int ScriptItemize(string pwcInChars, int cInChars, int cMaxItems, ref ScriptControl psControl,
                ref ScriptState psState, [In, Out] ScriptItem[] pItems, ref uint pcItems);

            [DllImport(Usp10, CharSet = CharSet.Unicode)]
            public static extern int ScriptBreak(string pwcChars, int cChars, ref ScriptAnalysis psa, ScriptLogAttr* psla);

            /// <summary>
            /// [Out] makes the marshaller copy the filled array back to managed code.
            /// </summary>
            [DllImport(Usp10)]
            public static extern int ScriptLayout(int cRuns, byte[] pbLevel, [Out] int[] piVisualToLogical, IntPtr piLogicalToVisual);

            /// <summary>
            /// The three [Out] arrays are written by usp10 and copied back after the call.
            /// </summary>
            [DllImport(Usp10, CharSet = CharSet.Unicode)]
            public static extern int ScriptShape(IntPtr hdc, ref IntPtr psc, string pwcChars, int cChars, int cMaxGlyphs,
                ref ScriptAnalysis psa, [Out] ushort[] pwOutGlyphs, [Out] ushort[] pwLogClust, [Out] ScriptVisAttr[] psva,
                ref uint pcGlyphs);

            [DllImport(Usp10)]
            public static extern int ScriptPlace(IntPtr hdc, ref IntPtr psc, ushort[] pwGlyphs, uint cGlyphs, ScriptVisAttr[] psva,
                ref ScriptAnalysis psa, [Out] int[] piAdvance, [Out] GOffset[] pGoffset, ref ABC pABC);

            /// <summary>
            /// No CharSet: glyphs, advances and offsets go as raw pointers, and no string is
            /// passed.
            /// </summary>
            [DllImport(Usp10)]
            public static extern int ScriptTextOut(IntPtr hdc, ref IntPtr psc, int x, int y, uint fuOptions, IntPtr lprc,
                ref ScriptAnalysis psa, IntPtr pwcReserved, int iReserved, ushort* pwGlyphs, uint cGlyphs, int* piAdvance,
                IntPtr piJustify, GOffset* pGoffset);

            [DllImport(Usp10)]
            public static extern int ScriptCPtoX(int iCP, int fTrailing, int cChars, uint cGlyphs, ushort[] pwLogClust,
                ScriptVisAttr[] psva, int[] piAdvance, ref ScriptAnalysis psa, out int piX);

            [DllImport(Usp10)]
            public static extern int ScriptXtoCP(int iX, int cChars, uint cGlyphs, ushort[] pwLogClust, ScriptVisAttr[] psva,
                int[] piAdvance, ref ScriptAnalysis psa, out int piCP, out int piTrailing);
        }
    }
}
