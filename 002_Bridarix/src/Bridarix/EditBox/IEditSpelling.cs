/*
 * A sink passes itself as sender to Analyze with one or many spelling items and an optional
 * grammar item that defaults to null. The sink's ResultsReady accepts an array of spelling results
 * and one grammar result.
 */
using MemoQ.CoreStructures;
using MemoQ.CoreStructures.RowDecorations;

namespace Bridarix.EditBox
{
    public interface IEditSpellingProvider
    {
        void Analyze(IEditSpellingSink sender, SpellingItem item, GrammarItem grammarItem = null);
        void Analyze(IEditSpellingSink sender, SpellingItem[] items, GrammarItem grammarItem = null);
        bool HasGrammar();
    }

    public interface IEditSpellingSink
    {
        IEditSpellingProvider SpellingProvider { get; set; }
        void ResultsReady(SpellingResult[] results, GrammarResult grammarResult);
    }
}
