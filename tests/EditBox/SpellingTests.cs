/*
 * Checks how the edit box marks spelling and grammar errors reported by an IEditSpellingProvider.
 * A fake provider answers inside the call through the sink it is given, and the tests read back
 * the resulting CachedSpellingError list and hit-test it by screen point. Setting SpellingProvider
 * is enough to start a first check. An edit clears the grammar error until SendForGrammar asks
 * again, and the SpellingErrors setter replaces whatever is cached.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Bridarix.EditBox;
using MemoQ.CoreStructures.RowDecorations;
using Xunit;

namespace Tests.EditBox
{
    [Collection("EditBoxMarkup")]
    public class SpellingTests
    {
        /// <summary>
        /// Words with a 'v' are misspelt; grammar reports the range given, under the request's ID.
        /// </summary>
        private class Speller : IEditSpellingProvider
        {
            /// <summary>
            /// Every text passed to Analyze, in order, so a test can check which words the box sent
            /// for checking.
            /// </summary>
            public readonly List<string> Asked = new List<string>();
            /// <summary>
            /// While null, HasGrammar reports false; once set, every grammar request is answered
            /// with this one range.
            /// </summary>
            public GrammarErrorRange GrammarError;

            public void Analyze(IEditSpellingSink sender, SpellingItem item, GrammarItem grammarItem = null)
            {
                // Forwards to the array overload so single and batched requests share one way of
                // answering.
                Analyze(sender, new[] { item }, grammarItem);
            }

            public void Analyze(IEditSpellingSink sender, SpellingItem[] items, GrammarItem grammarItem = null)
            {
                Asked.AddRange(items.Select(i => i.Text));
                // Answers at once with one result per item, keyed by its ItemID, and sends a
                // grammar result only when a grammar item came in. Example: "Svae" contains 'v'
                // and is flagged, while "Press" and "now" are not.
                sender.ResultsReady(items.Select(i => new SpellingResult(i.ItemID, i.Text.Contains("v"))).ToArray(),
                    grammarItem == null ? null : new GrammarResult(grammarItem.ItemID, new[] { GrammarError }));
            }

            public bool HasGrammar()
            {
                return GrammarError != null;
            }
        }

        [Fact]
        public void MisspeltWordIsMarkedAndFoundAtItsPosition()
        {
            using (MarkupBox mb = new MarkupBox("Press Svae now"))
            {
                Speller sp = new Speller();
                mb.Box.SpellingProvider = sp;
                Assert.Contains("Svae", sp.Asked);

                // Only "Svae" holds a 'v', so exactly one error is expected; it starts at 6
                // because "Press " is six characters long, and it runs for 4.
                CachedSpellingError err = mb.Box.SpellingErrors.Single();
                Assert.Equal(new[] { 6, 4 }, new[] { err.Start, err.Length });
                Assert.False(err.IsGrammar);
                string word;
                Rectangle r = Rectangle.Empty;
                // Position 7 falls inside "Svae" (6 to 9), so the hit test returns that error and
                // its word; position 2 lies inside "Press" and finds none.
                err = mb.Box.SpellingErrorInPos(mb.ScreenPointOf(7), out word, ref r);
                Assert.Equal("Svae", word);
                Assert.Equal(6, err.Start);
                Assert.Null(mb.Box.SpellingErrorInPos(mb.ScreenPointOf(2), out word, ref r));
            }
        }

        [Fact]
        public void GrammarErrorIsMarkedUntilTheTextChanges()
        {
            using (MarkupBox mb = new MarkupBox("the the end"))
            {
                // The range 4,3 covers the second "the" in "the the end".
                mb.Box.SpellingProvider = new Speller { GrammarError = new GrammarErrorRange(4, 3) };
                Rectangle r = Rectangle.Empty;
                CachedSpellingError err = mb.Box.GrammarErrorInPos(mb.ScreenPointOf(5), ref r);
                Assert.Equal(new[] { 4, 3 }, new[] { err.Start, err.Length });
                Assert.True(err.IsGrammar);

                // Typing at position 11, the end of the text, changes the content, which empties
                // the cached errors; a new grammar request brings the range back.
                mb.Box.SetCaret(11);
                mb.Type("s");
                Assert.Empty(mb.Box.SpellingErrors);
                mb.Box.SendForGrammar(false);
                Assert.True(mb.Box.SpellingErrors.Single().IsGrammar);
            }
        }

        [Fact]
        public void SpellingErrorsSetterReplacesBothKinds()
        {
            using (MarkupBox mb = new MarkupBox("one two three"))
            {
                // Entries of both kinds, given out of order; the getter lists them sorted by
                // start, and assigning null clears them all.
                mb.Box.SpellingErrors = new[] { new CachedSpellingError(8, 5, true), new CachedSpellingError(0, 3, false) };
                Assert.Equal(new[] { "0 3 False", "8 5 True" },
                    mb.Box.SpellingErrors.Select(e => e.Start + " " + e.Length + " " + e.IsGrammar));
                mb.Box.SpellingErrors = null;
                Assert.Empty(mb.Box.SpellingErrors);
            }
        }
    }
}
