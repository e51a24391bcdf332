// Stand-in for the outside segment model (MemoQ.CoreStructures): a segment is its text, built by
// SegmentBuilder.
using System.Text;

namespace MemoQ.CoreStructures
{
    public class Segment
    {
        private readonly SegmentText text;

        internal Segment(string storedText)
        {
            text = new SegmentText(storedText);
        }

        public SegmentText Text
        {
            get { return text; }
        }
    }

    /// <summary>
    /// The text of a segment as stored.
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

    public class SegmentBuilder
    {
        private readonly StringBuilder text = new StringBuilder();

        public void AppendString(string s)
        {
            text.Append(s);
        }

        public Segment ToSegment()
        {
            return new Segment(text.ToString());
        }
    }
}
