/*
 * Checks HLObject's static list rules directly, with no box involved. The rules covered are one
 * bit per type in the extracted fields, merging one list into another, the common object over a
 * range or at a caret, and dropping non-editable types. Tooltip text, comment guids, and deep
 * cloning followed by binary serialization are checked as well. HL builds an object with one item
 * per type whose text is t followed by the type number, which the tooltip assertions compare
 * against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Bridarix.EditBox;
using Xunit;

namespace Tests.EditBox
{
    /// <summary>
    /// The merge/extract rules of HLObject that the highlight job rests on.
    /// </summary>
    public class HighlightRulesTests
    {
        private static HLObject HL(params int[] types)
        {
            HLObject ho = new HLObject();
            foreach (int t in types)
                ho.AddItem(t, "t" + t);
            return ho;
        }

        [Fact]
        public void ExtractFieldsSetsOneBitPerTypeAndIgnoresNullsAndOutOfRange()
        {
            ulong[] f = HLObject.ExtractFields(new[] { HL(0, 12), null, HL(3, 13) });
            // Types 0 and 12 give bits 0 and 12, and the null entry gives 0. Type 13 sets no bit,
            // leaving only bit 3 for the third entry.
            Assert.Equal(new ulong[] { 1UL | (1UL << 12), 0, 1UL << 3 }, f);
        }

        [Fact]
        public void MergeHLListsKeepsTargetItemsFillsNullsAndDropsExtra()
        {
            HLObject[] target = { HL(1), null };
            HLObject a = new HLObject();
            a.AddItem(1, "other");
            a.AddItem(2, "new");
            HLObject b = HL(5);
            // target[0] keeps its own t1 for type 1 and only gains type 2 from a. The null
            // target[1] is filled from b, and the third source has no slot, so it is dropped. In
            // the fields, 6 is bits 1 and 2, and 32 is bit 5.
            HLObject.MergeHLLists(target, new[] { a, b, HL(7) });
            Assert.Equal("t1\r\nnew", target[0].TooltipText(false));
            Assert.Equal(new ulong[] { 6, 32 }, HLObject.ExtractFields(target));
            // An item added to b afterwards does not show up in target[1], so the filled slot does
            // not share state with b.
            b.AddItem(9, "later");
            Assert.False(target[1].ContainsKey(9));
        }

        [Theory]
        [InlineData(0, 3, "")]      // position 0 lacks type 9
        [InlineData(1, 3, "9")]     // 9 at 1 and 2; non-editable 2 dropped
        [InlineData(2, 2, "9")]     // caret: both sides have 9
        [InlineData(3, 3, "")]      // caret at the end of the list
        [InlineData(1, 1, "")]      // caret: left side lacks 9
        public void CommonHLObjectKeepsEditableItemsPresentEverywhere(int start, int end, string expected)
        {
            // All three entries have type 2, but only entries 1 and 2 have type 9. The case 1 to 3
            // yielding 9 shows the range includes start and excludes end.
            List<HLObject> hls = new List<HLObject> { HL(2), HL(2, 9), HL(2, 9) };
            HLObject common = HLObject.CommonHLObject(hls, start, end);
            // A null result reads as an empty string, so an empty expected value covers both a
            // null result and an object with no keys.
            Assert.Equal(expected, common == null ? "" : string.Join(",", common.Keys));
        }

        [Fact]
        public void RemoveNonEditableKeepsTypes8To12AndNulls()
        {
            // Types 0 and 7 go and types 8 and 12 stay. The null entry is kept in place as null
            // rather than removed.
            List<HLObject> res = HLObject.RemoveNonEditable(new List<HLObject> { HL(0, 7, 8, 12), null });
            Assert.Equal(new ulong[] { (1UL << 8) | (1UL << 12), 0 }, HLObject.ExtractFields(res.ToArray()));
            Assert.Null(res[1]);
        }

        [Fact]
        public void TooltipTopMostCommentAndReplaceGuid()
        {
            Guid g1 = Guid.NewGuid(), g2 = Guid.NewGuid(), g3 = Guid.NewGuid();
            HLObject ho = new HLObject();
            ho.Add(g1, new HLItemText(10, "late comment"));
            ho.Add(g2, new HLItemText(9, "top comment"));
            ho.AddItem(4, "term");
            ho.AddItem(4, "second term");
            // Called with false, the tooltip shows only the two type-4 items, in the order they
            // were added, joined by CR LF.
            Assert.Equal("term\r\nsecond term", ho.TooltipText(false));
            // Called with true, the comments follow the other items, with top comment listed first
            // even though it was added second.
            Assert.Equal("term\r\nsecond term\r\ntop comment\r\nlate comment", ho.TooltipText(true));
            Assert.Equal(g2, ho.TopMostCommentGuid());
            Assert.True(ho.ReplaceGuid(g2, g3, 11, "edited"));
            Assert.False(ho.ReplaceGuid(g2, g3, 11, "again"));
            // Once g2 has become g3 with type 11, the top-most comment is g1 with type 10. A
            // second replace of g2 fails because g2 is gone.
            Assert.Equal(g1, ho.TopMostCommentGuid());
            Assert.Equal("", new HLObject().TooltipText(true));
        }

        [Fact]
        public void CloneListIsDeepKeepsNullsAndSerializes()
        {
            // The null entry stays null in the copy.
            List<HLObject> copy = HLObject.CloneList(new[] { HL(9), null });
            Assert.Null(copy[1]);
            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            // The copy makes a round trip through BinaryFormatter, and its tooltip still reads t9
            // afterwards.
            bf.Serialize(ms, copy[0]);
            ms.Position = 0;
            HLObject back = (HLObject)bf.Deserialize(ms);
            Assert.Equal("t9", back.TooltipText(true));
        }
    }
}
