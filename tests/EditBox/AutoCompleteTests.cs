/*
 * Exercises three typing aids of the edit box, each through a small helper class: an autocomplete
 * source that offers words by prefix, an auto-pick handler started by a lone Ctrl tap, and
 * autocorrect rules that swap typed text for a replacement. Each test builds a MarkupBox, plugs a
 * helper into its box, and types text or sends keys. It then checks the resulting text and, for
 * the picker, the order of its callbacks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using Bridarix.EditBox;
using Bridarix.Utils;
using EditBox;
using Xunit;

namespace Tests.EditBox
{
    [Collection("EditBoxMarkup")]
    public class AutoCompleteTests
    {
        /// <summary>
        /// Offers the words that start with the letters before the caret.
        /// </summary>
        private class Glossary : IAutoCompleteSource
        {
            /// <summary>
            /// Both Enter and Tab confirm an item, and the Tab test case relies on this.
            /// </summary>
            public ACConfirmKeys ACConfirmKey { get; set; } = ACConfirmKeys.Enter | ACConfirmKeys.Tab;
            public AutoCompleteBehavior AutoCompleteBehavior { get; set; } = AutoCompleteBehavior.List;

            public ReadOnlyCollection<AutoCompleteItem> GetAutoCompleteItems(string text, int caretPos, char[] triggerChars)
            {
                int s = caretPos;
                // Walks back over letters only. For "Keep the tra" with the caret at 12 this stops
                // at 9, so the prefix is "tra".
                while (s > 0 && char.IsLetter(text[s - 1]))
                    s--;
                string prefix = text.Substring(s, caretPos - s);
                // An empty prefix offers nothing. "tra" offers translation and then translator, in
                // this list order.
                return new[] { "translation", "translator", "term" }.Where(w => prefix != "" && w.StartsWith(prefix))
                    .Select(w => new AutoCompleteItem(ACHitTypes.TB, prefix.Length, w, 0, prefix.Length)).ToList().AsReadOnly();
            }
        }

        [Theory]
        [InlineData(AutoCompleteBehavior.List, new[] { Keys.Return }, "Keep the translation")]
        [InlineData(AutoCompleteBehavior.List, new[] { Keys.Down, Keys.Tab }, "Keep the translator")]
        [InlineData(AutoCompleteBehavior.List, new[] { Keys.Down, Keys.Down, Keys.Return }, "Keep the translation")]
        [InlineData(AutoCompleteBehavior.List, new[] { Keys.Escape, Keys.Return }, "Keep the tra")]
        [InlineData(AutoCompleteBehavior.Intext, new[] { Keys.Up, Keys.Return }, "Keep the translator")]
        [InlineData(AutoCompleteBehavior.Mixed, new[] { Keys.Escape }, "Keep the tra")]
        public void TypedPrefixOffersItemsAndKeysChooseOne(AutoCompleteBehavior mode, Keys[] keys, string expected)
        {
            // In List mode, Return takes the first item, and Down then Tab takes the second. Two
            // Downs wrap back to the first. Escape drops the list, so the Return after it adds
            // nothing. In Intext mode, Up from the first item reaches the last. In Mixed mode,
            // Escape keeps only the typed "tra".
            using (MarkupBox mb = new MarkupBox("Keep the"))
            {
                mb.Box.AutoCompleteSource = new Glossary { AutoCompleteBehavior = mode };
                // The caret goes to the end of "Keep the", which is 8 characters, so typing
                // appends there.
                mb.Box.SetCaret(8);
                mb.Type(" tra");
                foreach (Keys k in keys)
                    mb.Key(k);
                Assert.Equal(expected, mb.Box.Content.Text);
            }
        }

        private class Picker : IAutoPickHandler
        {
            public readonly List<int> Indexes = new List<int>();

            public void APStart(int insPos, out int activeIX, out List<AutoPickItem> autoPickItems)
            {
                activeIX = 0;
                // Offers Save and Cancel, with Save active at index 0.
                autoPickItems = new[] { "Save", "Cancel" }.Select(w => new AutoPickItem(new EditContent(w), false, null)).ToList();
            }

            public void APStop()
            {
                // Records -1 for each stop, so the stops and index changes can be compared as one
                // ordered list.
                Indexes.Add(-1);
            }

            public void APIndex(int newIX)
            {
                Indexes.Add(newIX);
            }
        }

        [Theory]
        [InlineData(new[] { Keys.Return }, "Press Save now", new[] { -1 })]
        [InlineData(new[] { Keys.Right, Keys.Return }, "Press Cancel now", new[] { 1, -1 })]
        [InlineData(new[] { Keys.Left, Keys.Escape }, "Press  now", new[] { 1, -1 })]
        public void LoneCtrlTapOffersAutoPickItemsAtTheCaret(Keys[] keys, string expected, int[] calls)
        {
            // Return inserts the active Save and stops. Right moves to index 1 first. Left from
            // index 0 also lands on 1 in a two-item list, and Escape stops without inserting
            // anything.
            using (MarkupBox mb = new MarkupBox("Press  now"))
            {
                Picker picker = new Picker();
                mb.Box.QueryAutoPickHandler = () => picker;
                // Caret 6 sits between the two spaces of "Press  now".
                mb.Box.SetCaret(6);
                mb.Key(Keys.ControlKey);
                // A key-down then key-up of Ctrl with no other key between them is the lone tap
                // that starts auto-pick.
                mb.Key(Keys.ControlKey, (int)WM.WM_KEYUP);
                foreach (Keys k in keys)
                    mb.Key(k);
                Assert.Equal(expected, mb.Box.Content.Text);
                Assert.Equal(calls, picker.Indexes);
            }
        }

        private class Rules : IAutoCorrectEnvironment, IAutoCorrectController
        {
            public IAutoCorrectController IAutoCorrectController { get { return this; } }
            public ExternalAutoCorrectOptions ExternalOptions { get { return null; } }
            public int LookBack { get { return 10; } }

            public StringPair LongestRightSideMatch(string source)
            {
                // The match ignores case but always returns the lower-case rule. The Teh and TEH
                // cases expect the box to give the replacement the typed case.
                return source.ToLower().EndsWith("teh ") ? new StringPair("teh ", "the ") : null;
            }

            public StringPair AlgorithmicAutoCorrect(string source)
            {
                return source.EndsWith("(c)") ? new StringPair("(c)", "\u00A9") : null;
            }
        }

        [Theory]
        [InlineData("teh ", "the ")]
        [InlineData("Teh ", "The ")]
        [InlineData("TEH ", "THE ")]
        [InlineData("(c)", "\u00A9")]
        [InlineData("tehx", "tehx")]
        public void AutoCorrectReplacesTheTypedRuleInItsCase(string typed, string expected)
        {
            using (MarkupBox mb = new MarkupBox(""))
            {
                mb.Box.AutoCorrectEnvironment = new Rules();
                mb.Type(typed);
                Assert.Equal(expected, mb.Box.Content.Text);
            }
        }
    }
}
