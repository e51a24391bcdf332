/*
 * Exercises tag insertion in the edit box. In tag mode a click asks the GetInsertTags handler for
 * the tags that may go at each position, inserts one and raises TagInsertedOrRemoved, and a click
 * on an inserted tag removes it. Other tests call TagHelper directly on EbTag lists to check how
 * it finds runs of adjacent tags before the caret, the next source tag pair the target lacks, and
 * the next single tag. Click drives the box with real window messages, so the order of pointer
 * move, WM_SETCURSOR and button messages matters.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bridarix.EditBox;
using MemoQ.CoreStructures;
using Xunit;

namespace Tests.EditBox
{
    [Collection("EditBoxMarkup")]
    public class TagInsTests
    {
        [Fact]
        public void ClickInTagModeInsertsTheNextSourceTagAndAClickOnItRemovesIt()
        {
            // The source segment has one opening tag "b" at position 6, between "Press " and "Save
            // now"; the box starts with the same text without it.
            SegmentBuilder b = new SegmentBuilder();
            b.AppendString("Press ");
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Opening, "b", null), false, false, false, false, false);
            b.AppendString("Save now");
            EditContent source = SegmentConverter.Segment2Content(b.ToSegment());

            using (MarkupBox mb = new MarkupBox("Press Save now"))
            {
                int changes = 0;
                mb.Box.TagInsModeGetter += () => true;
                // Computed afresh each time the box asks, against the box's current content, so it
                // reflects tags inserted earlier.
                mb.Box.GetInsertTags += () => TagHelper.GetNextTagForAllPositions(source, mb.Box.Content);
                mb.Box.TagInsertedOrRemoved += () => changes++;

                Click(mb, 6);
                Assert.Equal(1, changes);
                // One character longer than before, because the inserted tag takes one position in
                // the content text.
                Assert.Equal("Press \uFFFFSave now".Length, mb.Box.Content.Text.Length);
                InlineTag tag = mb.Box.Segment.GetInlineTagAtPos(6);
                Assert.Equal(InlineTagTypes.Opening, tag.TagType);

                // A click at a different offset within position 6 lands on the inserted tag, which
                // removes it and restores the original text.
                Click(mb, 6, 2);
                Assert.Equal(2, changes);
                Assert.Equal("Press Save now", mb.Box.Content.Text);
            }
        }

        [Fact]
        public void TagModeWithoutATagSourceInsertsNothing()
        {
            using (MarkupBox mb = new MarkupBox("Press Save now"))
            {
                mb.Box.TagInsModeGetter += () => true;
                // Tag mode is on but no GetInsertTags handler is attached, so the click leaves the
                // text unchanged.
                Click(mb, 6);
                Assert.Equal("Press Save now", mb.Box.Content.Text);
            }
        }

        /// <summary>
        /// Builds a tag that carries tag data; EbTag(pos) without data is used below for a
        /// structural tag.
        /// </summary>
        private static EbTag Tag(int pos, InlineTagTypes type, string name)
        {
            return new EbTag(pos, new InlineTag(type, name, null));
        }

        [Fact]
        public void TheRunBeforeTheCaretIsTheConsecutiveTagsEndingAtTheLastOne()
        {
            int start, last;
            // The tags at 10 and 11 are adjacent and end right before the caret at 12, so the run
            // is indices 1 to 2; the tag at 2 is separated by text and left out.
            TagHelper.GetTagSequenceBeforeCaret(new[] { 2, 10, 11 }.Select(p => Tag(p, InlineTagTypes.Empty, "t")).ToList(), 12, out start, out last);
            Assert.Equal(1, start);
            Assert.Equal(2, last);
        }

        [Fact]
        public void AnUnmatchedRunBeforeTheCaretFallsBackToTheRunBeforeIt()
        {
            // The target already has the source's x and y, and its z at 6, the run just before the
            // caret at 7, has no counterpart in the source; the pair expected back is the source's
            // q pair.
            var source = new List<EbTag> { Tag(0, InlineTagTypes.Opening, "p"), Tag(5, InlineTagTypes.Closing, "p"), Tag(8, InlineTagTypes.Empty, "x"), Tag(9, InlineTagTypes.Empty, "y"), Tag(12, InlineTagTypes.Opening, "q"), Tag(15, InlineTagTypes.Closing, "q") };
            var target = new List<EbTag> { Tag(2, InlineTagTypes.Empty, "x"), Tag(3, InlineTagTypes.Empty, "y"), Tag(6, InlineTagTypes.Empty, "z") };

            List<EbTag> next = TagHelper.GetTagPairToInsert(source, target, 7);

            // Writes the result as names with "/" before closing tags, so "q/q" means opening q
            // and then closing q.
            Assert.Equal("q/q", string.Join("", next.Select(t => (t.TagData.TagType == InlineTagTypes.Closing ? "/" : "") + t.TagData.Name)));
        }

        [Fact]
        public void PairSearchAndSingleTagNeighbourSkipTagsThatCannotMatch()
        {
            // The closing tag at the end pairs with nothing; the ring goes on at the closing tag at 0.
            var tags = new List<EbTag> { Tag(0, InlineTagTypes.Closing, "a"), Tag(2, InlineTagTypes.Empty, "x"), Tag(3, InlineTagTypes.Closing, "b") };
            int start, length;
            // A length of 0 means no pair was found when starting from index 1.
            TagHelper.GetNextTagPair(tags, 1, out start, out length);
            Assert.Equal(0, length);

            // A structural source tag has no tag data; the target's tag is found after it.
            InlineTag b = new InlineTag(InlineTagTypes.Opening, "b", null);
            // The source has a structural tag at 0, opening b at 2 and closing b at 4; the target
            // already holds the opening b, so from position 3 the next tag to insert is the
            // closing b.
            EbTag next = TagHelper.GetNextTag(new[] { new EbTag(0), new EbTag(2, b), Tag(4, InlineTagTypes.Closing, "b") }, new[] { new EbTag(1, b) }, 3);
            Assert.Equal(InlineTagTypes.Closing, next.TagData.TagType);
        }

        /// <summary>
        /// The pointer goes over the character, the box picks its cursor (and with it the tag),
        /// then the left button goes down.
        /// </summary>
        private static void Click(MarkupBox mb, int pos, int quarters = 1)
        {
            // The pointer moves first and DoEvents lets the box see it, so the WM_SETCURSOR that
            // follows picks the cursor for the character under it.
            Point p = mb.ScreenPointOf(pos, quarters);
            Cursor.Position = p;
            Application.DoEvents();
            Point c = mb.Control.PointToClient(p);
            mb.Send((int)WM.WM_SETCURSOR, mb.Control.Handle.ToInt32(), 1);
            // lParam packs the client x into the low 16 bits and y into the high 16 bits; wParam 1
            // marks the left button as down.
            mb.Send((int)WM.WM_LBUTTONDOWN, 1, c.X | (c.Y << 16));
            mb.Send((int)WM.WM_LBUTTONUP, 0, c.X | (c.Y << 16));
        }
    }
}
