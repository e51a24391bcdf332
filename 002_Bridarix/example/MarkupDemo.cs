/*
 * Sets up a form that shows the edit box with caller-side providers plugged in: term highlights, a
 * dictionary speller with a repeated-word grammar check, glossary autocomplete, rule-based
 * autocorrect, auto-pick of source words, comment highlights and tag insertion. Run builds a
 * source and a target segment and attaches the providers to the box. A timer then polls the
 * pointer and reports any spelling error, grammar error or comment under it. On close it prints
 * the segment, the errors and the highlight runs. All the providers answer synchronously, inside
 * the call that asks them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Bridarix.Utils;
using EditBox;
using MemoQ.CoreStructures;
using MemoQ.CoreStructures.RowDecorations;

namespace Bridarix.EditBox.Example
{
    /// <summary>
    /// EditBoxExample.exe markup: the box with a caller's providers. A term highlight comes in
    /// through SegmentConverter.GetNEHLArray, words outside a small dictionary are marked as
    /// misspelt and a repeated word as a grammar error, typing a prefix of a glossary word opens
    /// the autocomplete list (Enter inserts), "teh " is corrected to "the ", a lone Ctrl tap
    /// offers the source's words (auto-pick), "Comment" highlights the selection, and in tag mode
    /// a click inserts the next source tag. The line below the box tells what is under the
    /// pointer; the highlights, marks and segment are printed when the form closes.
    /// </summary>
    static class MarkupDemo
    {
        /// <summary>
        /// The convTable maps TermHit's type name to TermType, so GetNEHLArray turns the term hit
        /// into a highlight item of type 2. CommentType is the item type the Comment button adds.
        /// </summary>
        private const int TermType = 2;
        private const int CommentType = 9;

        public static int Run()
        {
            Application.EnableVisualStyles();

            Segment source = SourceSegment();
            Segment target = TargetSegment();
            IEditBox box = SegmentDemo.CreateBox(new Language("eng-US"), target, false, 460);
            Control control = (Control)box;
            control.Location = new Point(10, 10);

            // A term base hit on "Save", as a caller hands highlights over.
            Dictionary<string, int> convTable = new Dictionary<string, int> { { typeof(TermHit).Name, TermType } };
            // Highlight(6, 4, ...) covers positions 6 to 9 of the target: "Press " is 6 characters
            // long, so this is "Save".
            box.AppendHLList(SegmentConverter.GetNEHLArray(
                new[] { new Highlight(6, 4, new TermHitCreator("Save: Speichern (term base)")) }, convTable));

            // Items are offered only once at least two letters come before the caret. For example,
            // "tr" offers "translation" and "translator".
            box.AutoCompleteSource = new GlossaryCompleteSource(new[] { "changes", "translation", "translator", "terminology" });
            // The left sides end with a space, so a rule fires only after the word is finished, on
            // the separator that follows it.
            box.AutoCorrectEnvironment = new RuleAutoCorrect(new[] { new StringPair("teh ", "the "), new StringPair("adn ", "and ") });
            EditContent sourceContent = SegmentConverter.Segment2Content(source);
            // The source is converted once. A new picker is built over it each time the box asks
            // for one.
            box.QueryAutoPickHandler = () => new SourceWordsPicker(sourceContent);

            Form form = new Form();
            form.Text = "Edit box: markup";
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(0, 0);
            form.ClientSize = new Size(480, 150);
            Label info = new Label { Location = new Point(10, 60), Size = new Size(460, 40) };
            Button comment = new Button { Text = "Comment", Location = new Point(10, 110), Size = new Size(90, 28) };
            CheckBox tagMode = new CheckBox { Text = "Tag mode", Location = new Point(120, 110), Size = new Size(100, 28) };
            Button close = new Button { Text = "Close", Location = new Point(380, 110), Size = new Size(90, 28) };
            close.Click += (s, e) => form.Close();
            form.Controls.AddRange(new Control[] { control, info, comment, tagMode, close });

            // Each comment highlight's Guid maps to its text, and the hover timer looks the text
            // up by the Guid under the pointer. Count is read before the new entry is stored, so
            // the first comment is "Comment 1".
            Dictionary<Guid, string> comments = new Dictionary<Guid, string>();
            comment.Click += (s, e) =>
            {
                Guid key = Guid.NewGuid();
                comments[key] = "Comment " + (comments.Count + 1);
                HLObject ho = new HLObject();
                ho.Add(key, new HLItemText(CommentType, comments[key]));
                // The button has taken the focus, so the focus goes back to the box after the
                // highlight is added to the selection.
                box.AddHLToSelection(ho);
                box.SetFocus();
            };
            // The checkbox is read at the moment the box asks. The tags offered are the next
            // source tag for each position of the box's current content.
            box.TagInsModeGetter += () => tagMode.Checked;
            box.GetInsertTags += () => TagHelper.GetNextTagForAllPositions(sourceContent, box.Content);
            box.TagInsertedOrRemoved += () => info.Text = "Tag inserted or removed: " + SegmentDemo.Describe(box.Segment);
            tagMode.CheckedChanged += (s, e) => box.SetFocus();

            // Reports what is under the pointer, as a caller's status line would.
            Timer hover = new Timer { Interval = 300 };
            // Runs every 300 ms while the form is shown. The timer is stopped in FormClosing
            // before the final report.
            hover.Tick += (s, e) =>
            {
                // Edits clear the grammar marks; the text goes for grammar again.
                if (!box.AllItemsSpellChecked)
                    box.SendForGrammar(false);
                Point p = Control.MousePosition;
                // The pointer is tested in screen coordinates, against the box's client area
                // converted to the screen.
                if (!control.RectangleToScreen(control.ClientRectangle).Contains(p))
                    return;
                string word;
                Rectangle r = Rectangle.Empty;
                // r is passed by ref to both lookups, so the grammar lookup sees the rectangle the
                // spelling lookup left in it.
                CachedSpellingError sp = box.SpellingErrorInPos(p, out word, ref r);
                CachedSpellingError gr = box.GrammarErrorInPos(p, ref r);
                Guid top = box.TopMostCommentGuidAtPos(p);
                string text = sp != null ? string.Format("Misspelt '{0}' at {1}, length {2}", word, sp.Start, sp.Length)
                    : gr != null ? string.Format("Grammar error at {0}, length {1}", gr.Start, gr.Length) : "";
                // Guid.Empty means no comment lies under the pointer.
                if (top != Guid.Empty)
                    text += (text == "" ? "" : "; ") + "comment: " + comments[top];
                // A line is printed only when the report changes, so the console is not flooded on
                // every tick.
                if (text != info.Text)
                    Console.WriteLine("Under the pointer: " + text);
                info.Text = text;
            };
            form.Shown += (s, e) =>
            {
                // Results come back through the box's ResultsReady, which needs its window.
                box.SpellingProvider = new DictionarySpeller(new[] { "press", "save", "to", "keep", "the", "and", "changes", "now", "end", "translation", "translator", "terminology" });
                box.SetFocus();
                hover.Start();
            };
            form.FormClosing += (s, e) =>
            {
                hover.Stop();
                Console.WriteLine("Segment: " + SegmentDemo.Describe(box.Segment));
                // Each error's Start and Length index into the box's current text, which is how
                // the erroneous words are cut out.
                foreach (CachedSpellingError err in box.SpellingErrors)
                    Console.WriteLine("{0} error: {1} (at {2})", err.IsGrammar ? "Grammar" : "Spelling",
                        box.Content.Text.Substring(err.Start, err.Length), err.Start);
                Console.WriteLine("Highlights:");
                Console.Write(DescribeHighlights(box.HLList));
            };
            Application.Run(form);
            return 0;
        }

        /// <summary>
        /// One line per run of positions with the same highlight tooltip: "6-10: text".
        /// </summary>
        public static string DescribeHighlights(HLObject[] hls)
        {
            StringBuilder sb = new StringBuilder();
            int start = 0;
            // i goes up to hls.Length inclusive, so the last run is closed too. The end is
            // exclusive: for example, a tooltip at positions 6 to 9 gives "6-10: ...". Runs
            // without a tooltip are skipped, and an empty array gives an empty string.
            for (int i = 1; i <= hls.Length; i++)
            {
                string t = tooltip(hls, start);
                if (i == hls.Length || tooltip(hls, i) != t)
                {
                    if (t != "")
                        sb.AppendLine(string.Format("  {0}-{1}: {2}", start, i, t.Replace("\r\n", " | ")));
                    start = i;
                }
            }
            return sb.ToString();
        }

        private static string tooltip(HLObject[] hls, int i)
        {
            // A null entry means the position has no highlight and counts as the empty tooltip.
            return hls[i] == null ? "" : hls[i].TooltipText(true);
        }

        private static Segment SourceSegment()
        {
            SegmentBuilder b = new SegmentBuilder();
            b.AppendString("Press ");
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Opening, "b", null), false, false, false, false, false);
            b.AppendString("Save");
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Closing, "b", null), false, false, false, false, false);
            b.AppendString(" to keep the changes now.");
            return b.ToSegment();
        }

        private static Segment TargetSegment()
        {
            SegmentBuilder b = new SegmentBuilder();
            // The target holds a repeated "the the" for the grammar check and "chnages" for the
            // speller.
            b.AppendString("Press Save to keep the the chnages");
            return b.ToSegment();
        }
    }

    /// <summary>
    /// A term base hit: the creator object whose type name the convTable knows.
    /// </summary>
    class TermHit : IHighlightCreatorObject
    {
        /// <summary>
        /// The text is kept as a one-string segment and returned through GetText2.
        /// </summary>
        private readonly Segment text;

        public TermHit(string text)
        {
            SegmentBuilder b = new SegmentBuilder();
            b.AppendString(text);
            this.text = b.ToSegment();
        }

        public Segment GetText2 { get { return text; } }
    }

    class TermHitCreator : IHighlightCreator
    {
        private readonly TermHit hit;

        public TermHitCreator(string text)
        {
            hit = new TermHit(text);
        }

        /// <summary>
        /// The same TermHit instance is returned on every call.
        /// </summary>
        public IHighlightCreatorObject GetCreatorObject()
        {
            return hit;
        }
    }

    /// <summary>
    /// Words with letters outside the dictionary are misspelt; a word repeated right after itself
    /// is a grammar error. Answers at once.
    /// </summary>
    class DictionarySpeller : IEditSpellingProvider
    {
        private readonly HashSet<string> words;

        public DictionarySpeller(IEnumerable<string> words)
        {
            // The set ignores case, so "Press" in the text matches "press" in the list.
            this.words = new HashSet<string>(words, StringComparer.OrdinalIgnoreCase);
        }

        public void Analyze(IEditSpellingSink sender, SpellingItem item, GrammarItem grammarItem = null)
        {
            Analyze(sender, new[] { item }, grammarItem);
        }

        public void Analyze(IEditSpellingSink sender, SpellingItem[] items, GrammarItem grammarItem = null)
        {
            // Each spelling item gets one result under its own ItemID. A grammar result is built
            // only when a grammar item was passed. Both go back to the sender before Analyze
            // returns.
            SpellingResult[] results = items.Select(i => new SpellingResult(i.ItemID, IsMisspelt(i.Text))).ToArray();
            sender.ResultsReady(results, grammarItem == null ? null : new GrammarResult(grammarItem.ItemID, RepeatedWords(grammarItem.Text)));
        }

        public bool HasGrammar()
        {
            return true;
        }

        private bool IsMisspelt(string text)
        {
            // Only the letters are compared, so "changes," is checked as "changes". A text with no
            // letters is never misspelt.
            string w = new string(text.Where(char.IsLetter).ToArray());
            return w.Length > 0 && !words.Contains(w);
        }

        /// <summary>
        /// "the the" gives the second "the".
        /// </summary>
        private static List<GrammarErrorRange> RepeatedWords(string text)
        {
            List<GrammarErrorRange> res = new List<GrammarErrorRange>();
            string prev = null;
            int i = 0;
            // prev carries over non-letters, so "the. The" also counts as a repetition. For
            // example, "the the" gives the range (4, 3), the start and length of the second word.
            while (i < text.Length)
            {
                if (!char.IsLetter(text[i]))
                {
                    i++;
                    continue;
                }
                int s = i;
                while (i < text.Length && char.IsLetter(text[i]))
                    i++;
                string w = text.Substring(s, i - s);
                if (prev != null && string.Equals(prev, w, StringComparison.OrdinalIgnoreCase))
                    res.Add(new GrammarErrorRange(s, w.Length));
                prev = w;
            }
            return res;
        }
    }

    /// <summary>
    /// Offers the glossary words that start with the word before the caret (two letters at
    /// least), as a list.
    /// </summary>
    class GlossaryCompleteSource : IAutoCompleteSource
    {
        private readonly string[] glossary;

        public GlossaryCompleteSource(string[] glossary)
        {
            this.glossary = glossary;
            ACConfirmKey = ACConfirmKeys.Enter | ACConfirmKeys.Tab;
            AutoCompleteBehavior = AutoCompleteBehavior.List;
        }

        public ACConfirmKeys ACConfirmKey { get; set; }
        public AutoCompleteBehavior AutoCompleteBehavior { get; set; }

        public ReadOnlyCollection<AutoCompleteItem> GetAutoCompleteItems(string text, int caretPos, char[] triggerChars)
        {
            // The scan walks back from the caret over letters only. For example, "to tra" with the
            // caret at 6 gives s = 3 and the prefix "tra".
            int s = caretPos;
            while (s > 0 && char.IsLetter(text[s - 1]))
                s--;
            string prefix = text.Substring(s, caretPos - s);
            List<AutoCompleteItem> items = new List<AutoCompleteItem>();
            if (prefix.Length >= 2)
                foreach (string g in glossary)
                    if (g.StartsWith(prefix, StringComparison.Ordinal) && g != prefix)
                        items.Add(new AutoCompleteItem(ACHitTypes.TB, prefix.Length, g, 0, prefix.Length));
            return items.AsReadOnly();
        }
    }

    /// <summary>
    /// Offers the capitalised words of the source segment at the caret.
    /// </summary>
    class SourceWordsPicker : IAutoPickHandler
    {
        private readonly EditContent source;

        public SourceWordsPicker(EditContent source)
        {
            this.source = source;
        }

        public void APStart(int insPos, out int activeIX, out List<AutoPickItem> autoPickItems)
        {
            // The first item starts active. The list is rebuilt from the source text at every
            // start, keeping words that begin with an upper-case letter, such as "Press".
            activeIX = 0;
            autoPickItems = source.Text.Split(' ', '.', '\uFFFC')
                .Where(w => w.Length > 0 && char.IsUpper(w[0]) && char.IsLetter(w[0]))
                .Select(w => new AutoPickItem(new EditContent(w), false, null)).ToList();
        }

        public void APStop()
        {
        }

        public void APIndex(int newIX)
        {
        }
    }

    /// <summary>
    /// Replacement rules by their right side (the typed text, ending with the separator that
    /// finishes the word), and the two-initial-capitals rule ("THe " gives "The ").
    /// </summary>
    class RuleAutoCorrect : IAutoCorrectEnvironment, IAutoCorrectController
    {
        private readonly StringPair[] rules;

        public RuleAutoCorrect(StringPair[] rules)
        {
            this.rules = rules;
        }

        public IAutoCorrectController IAutoCorrectController { get { return this; } }
        public ExternalAutoCorrectOptions ExternalOptions { get { return null; } }
        public int LookBack { get { return 20; } }

        public StringPair LongestRightSideMatch(string source)
        {
            // A rule matches when the text ends with its left side, compared without case, and
            // either the match is the whole text or the character before it is not a letter. So
            // "teh " fires after "saw teh " but not inside "steh ". When several rules match, the
            // longest left side wins.
            return rules.Where(r => source.EndsWith(r.S1, StringComparison.OrdinalIgnoreCase)
                    && (source.Length == r.S1.Length || !char.IsLetter(source[source.Length - r.S1.Length - 1])))
                .OrderByDescending(r => r.S1.Length).FirstOrDefault();
        }

        public StringPair AlgorithmicAutoCorrect(string source)
        {
            // The text must end with a separator, not a letter, and have at least four characters:
            // three letters and the separator.
            if (source.Length < 4 || char.IsLetter(source[source.Length - 1]))
                return null;
            int s = source.Length - 1;
            while (s > 0 && char.IsLetter(source[s - 1]))
                s--;
            string w = source.Substring(s, source.Length - 1 - s);
            // The word needs at least three letters, the first two upper case and all the others
            // lower case. So "THe" and "THis" pass, but "THE" and "The" do not.
            if (w.Length < 3 || !char.IsUpper(w[0]) || !char.IsUpper(w[1]) || w.Skip(2).Any(c => !char.IsLower(c)))
                return null;
            string typed = source.Substring(s);
            // The separator is kept. For example, "THe " gives s = 0, w = "THe" and typed = "THe
            // ", so the pair is ("THe ", "The ").
            return new StringPair(typed, w[0] + w.Substring(1).ToLower() + typed.Substring(w.Length));
        }
    }
}
