// Stand-in for the outside row decoration types (MemoQ.CoreStructures.RowDecorations) that the
// edit box reads: cached spelling/grammar error ranges and highlights with their creators.
namespace MemoQ.CoreStructures.RowDecorations
{
    /// <summary>
    /// A spelling (or grammar) error range in effective offsets of a segment.
    /// </summary>
    public class CachedSpellingError
    {
        public readonly int Start;
        public readonly int Length;
        public readonly bool IsGrammar;

        public CachedSpellingError(int start, int length, bool isGrammar)
        {
            Start = start;
            Length = length;
            IsGrammar = isGrammar;
        }
    }

    /// <summary>
    /// A highlighted range of a segment and who made it. The edit box keys the highlight kind on
    /// the run-time type name of the creator object and shows its GetText2 as the tooltip.
    /// </summary>
    public class Highlight
    {
        public readonly int Start;
        public readonly int Length;
        public readonly IHighlightCreator Creator;

        public Highlight(int start, int length, IHighlightCreator creator)
        {
            Start = start;
            Length = length;
            Creator = creator;
        }
    }

    /// <summary>
    /// Whatever made a highlight (a comment, a term hit, ...).
    /// </summary>
    public interface IHighlightCreator
    {
        IHighlightCreatorObject GetCreatorObject();
    }

    /// <summary>
    /// The object behind a highlight; GetText2 is its text (e.g. a comment's text), may be null.
    /// </summary>
    public interface IHighlightCreatorObject
    {
        Segment GetText2 { get; }
    }
}
