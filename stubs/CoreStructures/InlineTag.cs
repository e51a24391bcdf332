// Stand-in for the outside segment model (MemoQ.CoreStructures): inline tags with their attributes,
// and what a graphics provider tells the edit box about drawing.
using System;
using System.Drawing;

namespace MemoQ.CoreStructures
{
    public enum InlineTagTypes
    {
        Opening,
        Closing,
        Empty
    }

    /// <summary>
    /// How inline tags are shown.
    /// </summary>
    public enum InlineTagShowState
    {
        /// <summary>Known tags by name, others in full.</summary>
        KeepKnown,
        /// <summary>Tag names only.</summary>
        Short,
        /// <summary>The full tag text with its attributes.</summary>
        Text
    }

    /// <summary>
    /// One attribute of an inline tag. Only relevant attributes count when tags are compared at
    /// AttributeComparisonLevel.RP.
    /// </summary>
    [Serializable]
    public class AttrValPair
    {
        public AttrValPair(string name, string value, bool relevant)
        {
            Name = name;
            Value = value;
            Relevant = relevant;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
        public bool Relevant { get; private set; }
    }

    [Serializable]
    public class InlineTag
    {
        /// <summary>
        /// RP: type, name and the relevant attributes; All: type, name and every attribute.
        /// </summary>
        public enum AttributeComparisonLevel
        {
            RP,
            All
        }

        private readonly AttrValPair[] attributes;

        public InlineTag(InlineTagTypes tagType, string name, AttrValPair[] attributes)
        {
            TagType = tagType;
            Name = name;
            this.attributes = attributes ?? new AttrValPair[0];
        }

        public InlineTagTypes TagType { get; private set; }
        public string Name { get; private set; }

        public static bool Equals(InlineTag a, InlineTag b, AttributeComparisonLevel level)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null || a.TagType != b.TagType || a.Name != b.Name)
                return false;
            bool all = level == AttributeComparisonLevel.All;
            return sameAttributes(a, b, all) && sameAttributes(b, a, all);
        }

        public override bool Equals(object obj)
        {
            return Equals(this, obj as InlineTag, AttributeComparisonLevel.All);
        }

        public override int GetHashCode()
        {
            return (Name ?? "").GetHashCode() ^ (int)TagType;
        }

        /// <summary>
        /// The tag as written: &lt;name a="v"&gt;, &lt;/name&gt; or &lt;name/&gt;.
        /// </summary>
        public override string ToString()
        {
            if (TagType == InlineTagTypes.Closing)
                return "</" + Name + ">";
            string s = "<" + Name;
            foreach (AttrValPair a in attributes)
                s += " " + a.Name + "=\"" + a.Value + "\"";
            return s + (TagType == InlineTagTypes.Empty ? "/>" : ">");
        }

        private static bool sameAttributes(InlineTag a, InlineTag b, bool all)
        {
            foreach (AttrValPair x in a.attributes)
            {
                if (!all && !x.Relevant)
                    continue;
                if (Array.Find(b.attributes, y => y.Name == x.Name && y.Value == x.Value && y.Relevant == x.Relevant) == null)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// What the edit box asks of its host about drawing: fonts and how to show non-printable
    /// characters and tags.
    /// </summary>
    public interface IGraphicsProvider
    {
        bool ShowNonPrintable { get; }
        InlineTagShowState InlineTagShowState { get; }
        /// <summary>The font of plain text; bold, italic and smaller sizes derive from it.</summary>
        Font BaseFont { get; }
        /// <summary>The face for CJK text.</summary>
        string CJKFontFace { get; }
    }
}
