using System;
using System.Collections.Generic;
using System.Drawing;
using MemoQ.CoreStructures;

namespace Uniscribe
{
    /// <summary>
    /// The fonts of one edit box, one per font key (Attr bits 0-5: bold, italic, underline, sub,
    /// super, CJK), all derived from the graphics provider's base font and made on first use.
    /// </summary>
    public class UscFonts : IDisposable
    {
        private const uint Bold = 0x01, Italic = 0x02, Underline = 0x04, Sub = 0x08, Super = 0x10, CJKFace = 0x20;

        /// <summary>
        /// Sub- and superscript text is this much of the base size.
        /// </summary>
        private const float ScriptScale = 0.65f;

        private readonly IGraphicsProvider _gp;
        private readonly Dictionary<uint, UniscribeFont> _fonts = new Dictionary<uint, UniscribeFont>();

        public UscFonts(IGraphicsProvider gp)
        {
            _gp = gp;
        }

        public UniscribeFont this[uint fontKey]
        {
            get
            {
                UniscribeFont f;
                if (!_fonts.TryGetValue(fontKey, out f))
                {
                    f = _Create(fontKey);
                    _fonts.Add(fontKey, f);
                }
                return f;
            }
        }

        public void Dispose()
        {
            foreach (UniscribeFont f in _fonts.Values)
                f.font.Dispose();
            _fonts.Clear();
        }

        private UniscribeFont _Create(uint fontKey)
        {
            Font baseFont = _gp.BaseFont;
            FontStyle style = FontStyle.Regular;
            if ((fontKey & Bold) != 0)
                style |= FontStyle.Bold;
            if ((fontKey & Italic) != 0)
                style |= FontStyle.Italic;
            if ((fontKey & Underline) != 0)
                style |= FontStyle.Underline;
            bool script = (fontKey & (Sub | Super)) != 0;
            float size = script ? baseFont.Size * ScriptScale : baseFont.Size;
            string face = (fontKey & CJKFace) != 0 ? _gp.CJKFontFace : baseFont.FontFamily.Name;
            Font font = new Font(face, size, style, baseFont.Unit);

            // Subscript sits on the bottom of the line, superscript on its top.
            int offset = 0;
            if ((fontKey & Sub) != 0)
                offset = baseFont.Height - font.Height;
            return new UniscribeFont(font, offset);
        }
    }

    /// <summary>
    /// A font with its Uniscribe shaping cache.
    /// </summary>
    public class UniscribeFont
    {
        public readonly Font font;

        /// <summary>
        /// SCRIPT_CACHE handed to the Script* calls by reference.
        /// </summary>
        public IntPtr scriptCache = IntPtr.Zero;

        /// <summary>
        /// Pixels the text is drawn lower than the line top (subscript).
        /// </summary>
        public readonly int subScriptOffset;

        public UniscribeFont(Font font, int subScriptOffset)
        {
            this.font = font;
            this.subScriptOffset = subScriptOffset;
        }

        public int LineHeight()
        {
            return font.Height;
        }
    }

    /// <summary>
    /// The slice of an item that shows on one line: glyphs [_gstart, _gend), x range [_xstart,
    /// _xend) along the unbroken item, and the position (X, Y) where it is drawn, relative until
    /// the item is placed.
    /// </summary>
    public struct LinePart
    {
        public uint _gstart;
        public uint _gend;
        public int _xstart;
        public int _xend;
        private int _height;

        public LinePart(uint gstart, uint gend, int xstart, int xend, int height)
        {
            _gstart = gstart;
            _gend = gend;
            _xstart = xstart;
            _xend = xend;
            _height = height;
            X = 0;
            Y = 0;
        }

        public int X { get; set; }
        public int Y { get; set; }

        public int Width
        {
            get { return _xend - _xstart; }
        }

        public int Height
        {
            get { return _height; }
        }
    }

    /// <summary>
    /// Character classes for laying out Chinese, Japanese and Korean text.
    /// </summary>
    public static class CJK
    {
        /// <summary>
        /// Han, kana, hangul, bopomofo, CJK symbols and full-width forms.
        /// </summary>
        public static bool IsCJK(char c)
        {
            return (c >= '\u1100' && c <= '\u11FF') || (c >= '\u2E80' && c <= '\u2FDF') || (c >= '\u3000' && c <= '\u4DBF')
                || (c >= '\u4E00' && c <= '\u9FFF') || (c >= '\uA960' && c <= '\uA97F') || (c >= '\uAC00' && c <= '\uD7FF')
                || (c >= '\uF900' && c <= '\uFAFF') || (c >= '\uFE30' && c <= '\uFE4F') || (c >= '\uFF00' && c <= '\uFFEF');
        }

        /// <summary>
        /// Symbols of ambiguous East Asian width: shown with the CJK font in a CJK box.
        /// </summary>
        public static bool IsAmbivalentSymbol(char c)
        {
            return c == '\u00A7' || c == '\u00A8' || c == '\u00B0' || c == '\u00B1' || c == '\u00B4' || c == '\u00B6'
                || c == '\u00D7' || c == '\u00F7' || (c >= '\u2010' && c <= '\u203B') || (c >= '\u2100' && c <= '\u22FF')
                || (c >= '\u2460' && c <= '\u26FF');
        }

        /// <summary>
        /// A line may break before and after this character.
        /// </summary>
        public static bool CJKBreak(char c)
        {
            return IsCJK(c) && !CJK_OP(c) && !CJK_CL(c);
        }

        /// <summary>
        /// Opening punctuation: no break after it.
        /// </summary>
        public static bool CJK_OP(char c)
        {
            System.Globalization.UnicodeCategory cat = char.GetUnicodeCategory(c);
            return cat == System.Globalization.UnicodeCategory.OpenPunctuation
                || cat == System.Globalization.UnicodeCategory.InitialQuotePunctuation;
        }

        /// <summary>
        /// Closing punctuation, full stops and small kana: no break before it.
        /// </summary>
        public static bool CJK_CL(char c)
        {
            System.Globalization.UnicodeCategory cat = char.GetUnicodeCategory(c);
            return cat == System.Globalization.UnicodeCategory.ClosePunctuation
                || cat == System.Globalization.UnicodeCategory.FinalQuotePunctuation
                || "、。，．・：；？！ー々〻ぁぃぅぇぉっゃゅょゎゕゖァィゥェォッャュョヮヵヶ,.:;?!".IndexOf(c) >= 0;
        }
    }

    /// <summary>
    /// Bidirectional character classes.
    /// </summary>
    public static class BiDi
    {
        /// <summary>
        /// A strong left-to-right or right-to-left character: letters and the direction marks.
        /// Digits, punctuation, spaces and combining marks are weak or neutral.
        /// </summary>
        public static bool Strong(char c)
        {
            return char.IsLetter(c) || c == '\u200E' || c == '\u200F';
        }
    }
}
