/*
 * Tests change tracking in the edit box and in EditContent.CreateTracked. After SetTrackingBase,
 * edits keep the deleted text in the content as characters marked deleted next to marked
 * insertions, which the tests observe through layout width, highlight positions and attribute
 * flags, while Text shows only the current words. RevertToBase goes back to the base with tracking
 * still on, and switching TrackChanges off accepts the changes. The Content helper and the theory
 * check how CreateTracked merges an old and a new text character by character, tags included.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Bridarix.EditBox;
using MemoQ.CoreStructures;
using Uniscribe;
using Xunit;

namespace Tests.EditBox
{
    public class TrackedTests
    {
        /// <summary>
        /// x of the end of the box's text (EM_POSFROMCHAR).
        /// </summary>
        private static int EndX(IEditBox box)
        {
            // Sends EM_POSFROMCHAR straight to the control's window target, asking for the point
            // at ContentSize.
            Control c = (Control)box;
            Message m = Message.Create(c.Handle, (int)WM.EM_POSFROMCHAR, (IntPtr)box.ContentSize, IntPtr.Zero);
            c.WindowTarget.OnMessage(ref m);
            // The result packs x into the low 16 bits, and the mask keeps only x.
            return m.Result.ToInt32() & 0xFFFF;
        }

        [Fact]
        public void TrackedBaseIsSetChangedAndRevertedTo()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain("the cat sat")))
            {
                EditContent baseContent = h.Box.Content;
                int plainEnd = EndX(h.Box);
                h.Box.SetTrackingBase(baseContent, false);
                Assert.True(h.Box.TrackChanges);

                // Replaces positions 8 to 11, the word "sat", with "ran".
                h.Box.Replace(8, 11, "ran");
                Assert.Equal("the cat ran", h.Text);
                // The deleted "sat" stays on the line next to the inserted "ran"; positions before
                // it stay effective.
                Assert.True(EndX(h.Box) > plainEnd);
                h.Box.SetSelection(4, 7);
                Assert.Equal(4, h.Box.SelStart);
                // Replacing "cat" adds a second tracked change while the first is still pending.
                h.Box.ReplaceSel("dog");
                Assert.Equal("the dog ran", h.Text);

                // Reverting drops both changes, so the line width is back to that of the untracked
                // text.
                h.Box.RevertToBase(baseContent);
                Assert.Equal("the cat sat", h.Text);
                Assert.True(h.Box.TrackChanges);
                Assert.Equal(plainEnd, EndX(h.Box));
            }
        }

        [Fact]
        public void AcceptedChangesKeepHighlightsOnTheirCharacters()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain("the cat sat")))
            {
                h.Box.SetTrackingBase(h.Box.Content, false);
                // Replaces "cat" with "dog", so the content holds deleted and inserted characters
                // side by side.
                h.Box.Replace(4, 7, "dog");
                HLObject comment = new HLObject();
                comment.Add(Guid.NewGuid(), new HLItemText(9, "Comment"));
                h.Box.SetSelection(8, 11);
                h.Box.AddHLToSelection(comment);

                // Accepting removes the deleted "cat": HLList has one entry for each character of
                // "the dog sat", and the comment is still on position 8, the "s" of "sat".
                h.Box.TrackChanges = false;
                Assert.Equal(11, h.Box.HLList.Length);
                Assert.Equal("Comment", h.Box.HLList[8].TooltipText(true));
            }
        }

        [Fact]
        public void HLListSetWithTrackedDeletionsKeepsEachHighlightOnItsCharacter()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain("abc")))
            {
                h.Box.SetTrackingBase(h.Box.Content, false);
                // Deletes "b"; the tracked content keeps it as a deleted character.
                h.Box.Replace(1, 2, "");
                HLObject comment = new HLObject();
                comment.Add(Guid.NewGuid(), new HLItemText(9, "Comment"));
                h.Box.SetSelection(1, 2);
                h.Box.AddHLToSelection(comment);

                // Reading HLList and writing it straight back must not shift the highlight across
                // the kept deleted character, so index 1 still carries the comment.
                h.Box.HLList = h.Box.HLList;

                Assert.Equal("Comment", h.Box.HLList[1].TooltipText(true));
            }
        }

        [Fact]
        public void MovingAWordRightWithTrackingMovesTheVisibleText()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain("one two three")))
            {
                h.Box.SetTrackingBase(h.Box.Content, false);
                h.Box.SetSelection(0, 4);
                // With "one " selected, the word moves one place to the right, and the selection
                // follows it to 4-8 in "two one three".
                h.Box.MoveSelectedWordsRight();
                Assert.Equal("two one three", h.Text);
                Assert.Equal("4-8", h.Box.SelStart + "-" + h.Box.SelEnd);
            }
        }

        [Fact]
        public void JamoInTheBoxComeOutOfTheSegmentAsSyllablesWithTagsMoved()
        {
            SegmentBuilder b = new SegmentBuilder();
            // Six conjoining jamo, a tag, then two more jamo; the expected text has them as two
            // syllables, the tag, and one syllable, with the tag still between them.
            b.AppendString("\u1112\u1161\u11AB\u1100\u1173\u11AF");
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Empty, "x", null), false, false, false, false, false);
            b.AppendString("\u1100\u1161");
            using (EditBoxHost h = new EditBoxHost(b.ToSegment()))
                Assert.Equal("\uD55C\uAE00<x/>\uAC00", h.Text);
        }

        /// <summary>
        /// Content from text where '#' stands for an empty tag named after its position.
        /// </summary>
        private static EditContent Content(string text)
        {
            // Each '#' is dropped from the text and becomes a tag at the length built so far, so
            // "a#b" gives the text "ab" with a tag at 1.
            List<InlineObject> tags = new List<InlineObject>();
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
                if (c == '#')
                    tags.Add(new EbTag(sb.Length, new InlineTag(InlineTagTypes.Empty, "t", null)));
                else
                    sb.Append(c);
            return new EditContent(sb.ToString(), null, tags.ToArray(), null);
        }

        [Theory]
        [InlineData("ab", "ax", false, "abx", "=-+")]
        [InlineData("the cat sat", "the dog sat", false, "the catdog sat", "====---+++====")]
        [InlineData("cat sat", "cut sat", true, "catcut sat", "---+++====")]
        [InlineData("cat sat", "cart sat", true, "cart sat", "==+=====")]
        [InlineData("a b", "x y", true, "ax by", "-+=-+")]
        [InlineData("a#b", "ab", false, "a#b", "=-=")]
        [InlineData("ab", "a#b#", false, "a#b#", "=+=+")]
        public void CreateTrackedKeepsDeletedAndMarksInserted(string oldText, string newText, bool adjustToWords, string expected, string marks)
        {
            // In marks, '=' is unchanged, '-' is deleted but kept in the text, and '+' is
            // inserted. Example: "ab" to "ax" keeps "a", keeps the deleted "b" and adds "x",
            // giving "abx" and "=-+". With adjustToWords the "cut" row shows whole words replaced,
            // while a pure insertion such as "cart" stays a single letter.
            EditContent t = EditContent.CreateTracked(Content(oldText), Content(newText), adjustToWords);
            StringBuilder m = new StringBuilder();
            foreach (Attr a in t.Attrs)
                m.Append(a.deleted ? '-' : a.inserted ? '+' : '=');
            // Tags sit in Text as U+FFFC; mapping them to '#' allows a direct comparison, and the
            // tag count must equal the number of '#'.
            Assert.Equal(expected, t.Text.Replace('\uFFFC', '#'));
            Assert.Equal(marks, m.ToString());
            Assert.Equal(expected.Split('#').Length - 1, t.Tags.Length);
        }
    }
}
