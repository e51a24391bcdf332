// Stand-in for the outside segment model (MemoQ.CoreStructures): a segment is its characters, each
// with its formatting, where a tag takes one position (a marker character in the stored text) and
// an inline tag keeps its data. Built by SegmentBuilder.
using System.Collections.Generic;
using System.Text;

namespace MemoQ.CoreStructures
{
    public class Segment
    {
        private readonly SegmentText text;
        private readonly FormattedChar[] chars;
        private readonly Dictionary<int, InlineTag> inlineTags;

        internal Segment(string storedText, FormattedChar[] chars, Dictionary<int, InlineTag> inlineTags)
        {
            text = new SegmentText(storedText);
            this.chars = chars;
            this.inlineTags = inlineTags;
        }

        public SegmentText Text
        {
            get { return text; }
        }

        /// <summary>
        /// The character at pos with its formatting.
        /// </summary>
        public FormattedChar this[int pos]
        {
            get { return chars[pos]; }
        }

        /// <summary>
        /// The inline tag at pos, null where there is none (text or structural tag).
        /// </summary>
        public InlineTag GetInlineTagAtPos(int pos)
        {
            InlineTag tag;
            return inlineTags.TryGetValue(pos, out tag) ? tag : null;
        }
    }

    /// <summary>
    /// The text of a segment as stored: tags are U+FFFC (structural) or U+FFFD (inline) markers.
    /// </summary>
    public class SegmentText
    {
        private readonly string storedText;

        internal SegmentText(string storedText)
        {
            this.storedText = storedText;
        }

        public int Length
        {
            get { return storedText.Length; }
        }

        public string StoredText
        {
            get { return storedText; }
        }

        public override string ToString()
        {
            return storedText;
        }
    }

    /// <summary>
    /// One position of a segment: a character or a tag marker, with its formatting.
    /// </summary>
    public struct FormattedChar
    {
        /// <summary>Format bits: 0x01 bold, 0x02 italic, 0x04 underline, 0x08 super, 0x10 sub, 0x20 marker.</summary>
        internal byte Format;
        internal bool Structural;

        public bool IsMarker { get { return (Format & 0x20) != 0; } }
        public bool IsStructuralTag { get { return IsMarker && Structural; } }
        public bool IsFmtBold { get { return (Format & 0x01) != 0; } }
        public bool IsFmtItalic { get { return (Format & 0x02) != 0; } }
        public bool IsFmtUnderline { get { return (Format & 0x04) != 0; } }
        public bool IsFmtSuper { get { return (Format & 0x08) != 0; } }
        public bool IsFmtSub { get { return (Format & 0x10) != 0; } }
    }

    public class SegmentBuilder
    {
        private const char StructuralMarker = '\uFFFC';
        private const char InlineMarker = '\uFFFD';

        private readonly StringBuilder text = new StringBuilder();
        private readonly List<FormattedChar> chars = new List<FormattedChar>();
        private readonly Dictionary<int, InlineTag> inlineTags = new Dictionary<int, InlineTag>();

        /// <summary>
        /// Appends plain, unformatted text.
        /// </summary>
        public void AppendString(string s)
        {
            foreach (char c in s)
                AppendChar(c, 0);
        }

        /// <summary>
        /// Appends one character; fmt as in FormattedChar (the marker bit is ignored).
        /// </summary>
        public void AppendChar(char c, byte fmt)
        {
            add(c, (byte)(fmt & 0x1F), false);
        }

        public void AppendStructuralTag(bool bold, bool italic, bool underline, bool super, bool sub)
        {
            add(StructuralMarker, (byte)(formatBits(bold, italic, underline, super, sub) | 0x20), true);
        }

        public void AppendInlineTag(InlineTag tag, bool bold, bool italic, bool underline, bool super, bool sub)
        {
            inlineTags[chars.Count] = tag;
            add(InlineMarker, (byte)(formatBits(bold, italic, underline, super, sub) | 0x20), false);
        }

        /// <summary>
        /// Gives each tag the formatting of the first character after it (of the last one before
        /// it when only tags follow).
        /// </summary>
        public void BackPropFormatsToTags()
        {
            int last = chars.FindLastIndex(fc => !fc.IsMarker);
            if (last < 0)
                return;
            byte fmt = chars[last].Format;
            for (int i = chars.Count - 1; i >= 0; --i)
            {
                FormattedChar fc = chars[i];
                if (!fc.IsMarker)
                    fmt = fc.Format;
                else
                {
                    fc.Format = (byte)(fmt | 0x20);
                    chars[i] = fc;
                }
            }
        }

        public Segment ToSegment()
        {
            return new Segment(text.ToString(), chars.ToArray(), new Dictionary<int, InlineTag>(inlineTags));
        }

        private void add(char c, byte fmt, bool structural)
        {
            text.Append(c);
            chars.Add(new FormattedChar { Format = fmt, Structural = structural });
        }

        private static byte formatBits(bool bold, bool italic, bool underline, bool super, bool sub)
        {
            return (byte)((bold ? 0x01 : 0) | (italic ? 0x02 : 0) | (underline ? 0x04 : 0) | (super ? 0x08 : 0) | (sub ? 0x10 : 0));
        }
    }
}
