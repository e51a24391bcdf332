/*
 * Chooses which source tags to offer for insertion into a target edit box. Tags are handled in
 * runs at consecutive Pos values: GetTagSequenceLength measures a run, and FindTagSequence locates
 * a run, or its longest partial match, in another list. GetTagsToInsert and GetTagPairToInsert
 * remove from the source list the runs already in the target. They then return the run, or the
 * opening/closing pair found by GetNextTagPair, that follows the source match of the run just
 * before the caret. GetNextTag reduces this to one numbered tag, GetNextTagForAllPositions applies
 * it per caret range, and DoInsertOneTag puts one tag into the box.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

using MemoQ.CoreStructures;
using Bridarix.Utils;
using Uniscribe;

namespace Bridarix.EditBox
{
    public class TagHelper
    {
        /// <summary>
        /// Returns copies at Pos 0 of one source run. Every target run found in sTags is removed
        /// from the caller's list. sPrevTag remembers the source tag that matched a target run
        /// starting inside the run before the caret. With an empty target, the first source run is
        /// returned.
        /// </summary>
        public static List<EbTag> GetTagsToInsert(List<EbTag> sTags, List<EbTag> tTags, int caretPos)
        {
            int position = 0;
            int foundLength = 0;
            EbTag sPrevTag = null;
            int remainingLength;
            List<EbTag> retVal = new List<EbTag>();
            int newCaret = caretPos;

            if (tTags.Count == 0)
            {
                position = 0;
                remainingLength = GetTagSequenceLength(sTags, position);
                for (int i = position; i < position + remainingLength; i++)
                {
                    retVal.Add(new EbTag(0, sTags[i].TagData));
                }

                return retVal;
            }


            // The caret run is the maximal run of consecutive positions ending at the last tag
            // before the caret. With target tags at Pos 3, 4 and 7 and the caret at 8, both
            // indexes are 2, since 4 is not 6.
            int lastOfTagsBeforeCaret = tTags.FindLastIndex(tag => tag.Pos < newCaret);
            int firstOfTagsBeforeCaret = -1;

            if (lastOfTagsBeforeCaret != -1)
            {
                int pos = tTags[lastOfTagsBeforeCaret].Pos;
                int i;
                for (i = lastOfTagsBeforeCaret - 1; i >= 0; i--)
                {
                    pos--;
                    if (pos != tTags[i].Pos)
                        break;
                }
                firstOfTagsBeforeCaret = i + 1;
            }

            // delete the ones that are in the translation already
            for (int k = 0; k < tTags.Count; )
            {
                remainingLength = GetTagSequenceLength(tTags, k);

                // A partial match also yields a position, so the longest partial match is removed.
                // The rest of the target run is then examined as its own run from k + foundLength.
                FindTagSequence(sTags, tTags.GetRange(k, remainingLength), 0, out foundLength, 
                    out position);

                if (position == -1)
                {
                    k++;
                    continue;
                }

                if (k >= firstOfTagsBeforeCaret && k <= lastOfTagsBeforeCaret)
                {
                    sPrevTag = sTags[position];
                }

                sTags.RemoveRange(position, foundLength);

                k += foundLength;
            }

            if (sTags.Count == 0)
            {
                return retVal;
            }

            // The run to offer starts at the first remaining source tag after sPrevTag. Without
            // such a tag, or without a match for the caret run, it starts at index 0.
            position = sPrevTag != null 
                ? sTags.FindIndex(tag => tag.Pos > sPrevTag.Pos) 
                : 0;

            if (position == -1)
            {
                position = 0;
            }

            remainingLength = GetTagSequenceLength(sTags, position);

            for (int i = position; i < position + remainingLength; i++)
            {
                retVal.Add(new EbTag(0, sTags[i].TagData));
            }

            return retVal;
        }

        // Removes the source tags that occur in the target already, then returns
        // the next tag pair of the remaining source tags after the tags before the caret
        public static List<EbTag> GetTagPairToInsert(List<EbTag> sourceTags, List<EbTag> tTags, int caretPos)
        {
            int position = 0;
            int foundLength = 0;
            EbTag sPrevTag = null;
            int remainingLength;
            List<EbTag> retVal = new List<EbTag>();
            bool doCont = true;

            // sTags is the caller's list itself, so removals change sourceTags. allSourceTags is
            // the snapshot used to refill it before a retry.
            List<EbTag> sTags = sourceTags;
            List<EbTag> allSourceTags = new List<EbTag>(sourceTags);

            while (doCont)
            {
                if (tTags.Count == 0)
                {
                    // Nothing is in the target
                    GetNextTagPair(sTags, 0, out position, out remainingLength);
                    for (int i = position; i < position + remainingLength; i++)
                    {
                        retVal.Add(new EbTag(0, sTags[i].TagData));
                    }

                    return retVal;
                }

                // Each retry lowers caretPos to the first tag of the previous caret run, so this
                // finds the run before it. When none is left, firstOfTagsBeforeCaret stays -1 and
                // no further retry happens.
                int lastOfTagsBeforeCaret = tTags.FindLastIndex(tag => tag.Pos < caretPos);
                int firstOfTagsBeforeCaret = -1;

                if (lastOfTagsBeforeCaret != -1)
                {
                    int pos = tTags[lastOfTagsBeforeCaret].Pos;
                    int i;
                    for (i = lastOfTagsBeforeCaret - 1; i >= 0; i--)
                    {
                        pos--;
                        if (pos != tTags[i].Pos)
                            break;
                    }
                    firstOfTagsBeforeCaret = i + 1;
                }

                // delete the ones that are in the translation already
                for (int k = 0; k < tTags.Count; )
                {
                    remainingLength = GetTagSequenceLength(tTags, k);

                    FindTagSequence(sTags, tTags.GetRange(k, remainingLength), 0, out foundLength,
                        out position);

                    if (position == -1)
                    {
                        k++;
                        continue;
                    }

                    if (k >= firstOfTagsBeforeCaret && k <= lastOfTagsBeforeCaret)
                    {
                        sPrevTag = sTags[position];
                    }

                    sTags.RemoveRange(position, foundLength);

                    k += foundLength;
                }

                if (sTags.Count == 0)
                {
                    return retVal;
                }

                if (sPrevTag == null && firstOfTagsBeforeCaret != -1)
                {
                    // No match for the tags before the caret
                    // Try again from the preceding tag sequence
                    caretPos = tTags[firstOfTagsBeforeCaret].Pos;
                    // The next round matches against all source tags again.
                    sTags.Clear();
                    sTags.AddRange(allSourceTags);
                    continue;
                }

                // stop the loop, this is the last round
                doCont = false;

                position = sPrevTag != null
                    ? sTags.FindIndex(tag => tag.Pos > sPrevTag.Pos)
                    : 0;

                if (position == -1)
                {
                    position = 0;
                }

                // Here foundLength receives the start index of the pair, not a length.
                GetNextTagPair(sTags, position, out foundLength, out remainingLength);

                for (int i = foundLength; i < foundLength + remainingLength; i++)
                {
                    retVal.Add(new EbTag(0, sTags[i].TagData));
                }

                return retVal;
            }

            return retVal;
        }

        // Looks for the sequence in allTags
        // Returns true if the complete sequence was found, otherwise gives the longest partial match
        public static bool FindTagSequence(List<EbTag> allTags, List<EbTag> sequence, int searchStart, out int foundLength, out int position)
        {
            int nSequence = sequence.Count;

            foundLength = 0;
            position = -1;

            if (allTags == null || allTags.Count == 0)
            {
                return false;
            }

            if (sequence == null || nSequence == 0)
            {
                return false;
            }

            // A sequence longer than the tags from searchStart onward is not searched at all, so
            // position stays -1.
            if (searchStart + nSequence > allTags.Count)
            {
                return false;
            }

            EbTag firstTag = sequence[0];

            int bestIndex = -1;
            int bestLength = 0;

            for (int i = searchStart; i < allTags.Count; i++)
            {
                foundLength = 0;

                EbTag tag = allTags[i];

                // A structural tag matches any structural tag. A non-structural tag must equal the
                // first sequence tag with all attributes compared.
                if (tag.Structural != firstTag.Structural)
                {
                    continue;
                }

                if (!tag.Structural && !InlineTag.Equals(tag.TagData, firstTag.TagData, InlineTag.AttributeComparisonLevel.All))
                {
                    continue;
                }

                int pos = tag.Pos;
                
                foundLength = 1;

                int k = i + 1;
                int j = 1;

                while (k < i + nSequence && k < allTags.Count)
                {
                    // Each following tag must sit one Pos above the previous one. Unless it is
                    // structural, it must also equal the sequence tag at the same offset.
                    if (allTags[k].Pos - pos != 1 || !allTags[k].Structural && !InlineTag.Equals(allTags[k].TagData, sequence[j].TagData, InlineTag.AttributeComparisonLevel.All))
                    {
                        break;
                    }
                    foundLength++;
                    pos++;
                    k++;
                    j++;
                }

                if (foundLength == nSequence)
                {
                    position = i;
                    return true;
                }

                // Only a strictly longer partial match replaces the best, so the earliest of
                // equally long matches is kept.
                if (foundLength > bestLength)
                {
                    bestIndex = i;
                    bestLength = foundLength;
                }
            }

            position = bestIndex;
            foundLength = bestLength;
            return false;
        }

        // Number of tags at consecutive positions, starting at searchStart
        public static int GetTagSequenceLength(List<EbTag> allTags, int searchStart)
        {
            if (allTags == null || allTags.Count == 0)
                return 0;

            if (searchStart > allTags.Count)
                return 0;

            if (searchStart < 0)
                return 0;

            // For tags at Pos 2, 3, 4 and 9 and searchStart 0, the loop stops at Pos 9 and returns
            // 3.
            int pos = allTags[searchStart].Pos;

            int i = searchStart + 1;

            while (i < allTags.Count)
            {
                pos++;
                if (allTags[i].Pos != pos)
                    break;

                i++;
            }

            return i - searchStart;
        }

        // Find the next run of opening tags directly followed by closing tags
        // NOTE that we are not searching for balanced sets: the opening tags are paired with
        // the closing tags that follow them, going outwards
        public static void GetNextTagPair(List<EbTag> tags, int searchStartIx, out int start, out int length)
        {
            start = -1;
            length = 0;

            if (tags == null || tags.Count == 0)
                return;

            if (searchStartIx > tags.Count)
                return;

            if (searchStartIx < 0)
                return;

            // Find first closing tag after searchStartIx, wrap around if needed
            int i = searchStartIx + 1;
            // i walks the list as a ring and the search ends when it comes back to searchStartIx.
            while (i != searchStartIx)
            {
                // The earliest closing tag starts the loop
                while (i < tags.Count && (tags[i].Structural || tags[i].TagData.TagType != InlineTagTypes.Closing))
                    i++;

                if (i == tags.Count)
                    return;

                // From the tag before the closing tag, start moves back over openings whose Pos
                // falls by one each step while j moves forward over closings whose Pos rises by
                // one. Openings at Pos 3 and 4 followed by closings at 5 and 6 give start 0 and
                // length 4.
                start = i - 1;

                // Now inside the loop, looking for a pair
                int j = i;
                int ji = start < 0 ? -1 : tags[start].Pos;
                int jj = tags[j].Pos;

                while (start >= 0 && j < tags.Count)
                {
                    if (tags[start].Structural || tags[start].TagData.TagType != InlineTagTypes.Opening ||
                        tags[j].Structural || tags[j].TagData.TagType != InlineTagTypes.Closing ||
                        tags[start].Pos != ji || tags[j].Pos != jj)
                        break;

                    ji--;
                    jj++;
                    j++;
                    start--;
                }

                j--;

                start++;
                // A length of 0 means the tag before the closing tag was not a matching opening,
                // so the search goes on from the next index.
                length = j - start + 1;

                if (length > 0)
                    return;

                i++;

                // Visualize a ring
                if (i == tags.Count)
                    i = 0;
            }
        }

        /// <summary>
        /// Returns one tag to insert, or null. With an empty target, it is the first source tag.
        /// With one target tag, a neighbour of its source match is chosen, but any result from
        /// GetTagsToInsert overrides that choice. A numbered result gets QIX one above the count of
        /// numbered target tags before the caret; two such tags give QIX 3.
        /// </summary>
        public static EbTag GetNextTag(EbTag[] sTags, EbTag[] tTags, int caretPos)
        {
            EbTag tagToInsert = null;

            if (sTags == null || sTags.Length == 0)
                return null;

            tagToInsert = null;

            if (tTags.Length == 0)
            {
                tagToInsert = new EbTag(0, sTags[0].TagData);
                if (tagToInsert != null && tagToInsert.Numbered)
                    tagToInsert.QIX = 1;

                return tagToInsert;
            }

            int counterHelper = tTags.Count(tag => tag.Pos < caretPos && tag.Numbered);

            if (tTags.Length == 1)
            {
                int srcIndex;

                if (tTags[0].Numbered)
                {
                    srcIndex = sTags.ToList().FindIndex(t => t.Numbered);
                }
                else
                {
                    srcIndex = sTags.ToList().FindIndex(t => t.TagData != null && t.TagData.Equals((object)tTags[0].TagData));
                }

                // A lone source tag that is already in the target leaves nothing to insert from
                // this branch.
                if (sTags.Length == 1 && srcIndex != -1)
                {
                    tagToInsert = null;
                }
                else if (srcIndex < 0)
                {
                    tagToInsert = new EbTag(0, sTags[0].TagData);
                }
                else if (srcIndex == 0)
                {
                    tagToInsert = new EbTag(0, sTags[1].TagData);
                }
                else if (srcIndex == sTags.Length - 1)
                {
                    tagToInsert = new EbTag(0, sTags[0].TagData);
                }
                else if (caretPos < tTags[0].Pos)
                {
                    tagToInsert = new EbTag(0, sTags[srcIndex - 1].TagData);
                }
                else if (caretPos >= tTags[0].Pos)
                {
                    tagToInsert = new EbTag(0, sTags[srcIndex + 1].TagData);
                }
            }

            // ToList builds new lists, so the removals done by GetTagsToInsert leave both arrays
            // intact.
            List<EbTag> tags = GetTagsToInsert(
                sTags.ToList(),
                tTags.ToList(),
                caretPos);

            if (tags != null && tags.Count != 0)
            {
                tagToInsert = new EbTag(0, tags[0].TagData);
            }

            if (tagToInsert != null && tagToInsert.Numbered)
                tagToInsert.QIX = counterHelper + 1;

            return tagToInsert;
        }

        /// <summary>
        /// Maps caret ranges of the target to the tag GetNextTag suggests there. Each range ends
        /// just after a target tag, and its suggestion is computed for the caret at the range
        /// start. With tags at Pos 2 and 5 and length 8, the ranges are [0,3), [3,6) and [6,9),
        /// with carets 0, 3 and 6.
        /// </summary>
        public static Dictionary<SERange, EbTag> GetNextTagForAllPositions(EditContent source, EditContent target)
        {
            Dictionary<SERange, EbTag> map = new Dictionary<SERange, EbTag>();

            EbTag[] srcTags = Array.ConvertAll(source.Tags, tag => tag as EbTag);
            EbTag[] tTags = Array.ConvertAll(target.Tags, tag => tag as EbTag);

            int startIx = 0;
            int pos = 0;

            foreach (EbTag tag in tTags)
            {
                EbTag t = GetNextTag(srcTags, tTags, pos);
                pos = startIx;

                // The empty loop leaves pos at tag.Pos + 1, or at startIx if that is already
                // larger.
                for (; pos <= tag.Pos; pos++)
                { }

                if (t != null)
                {
                    map.Add(new SERange(startIx, pos), t);
                }

                startIx = pos;
            }

            EbTag t2 = GetNextTag(srcTags, tTags, pos);

            if (t2 != null)
            {
                map.Add(new SERange(startIx, target.Length + 1), t2);
            }

            return map;
        }

        /// <summary>
        /// Replaces the box's selection with empty text carrying one tag at 0. A structural tag is
        /// inserted with null tag data. Returns true.
        /// </summary>
        public static bool DoInsertOneTag(IEditBox targetEB, EbTag tagToInsert)
        {
            EditContent toInsert;

            if (tagToInsert.Structural)
            {
                toInsert = new EditContent("", null, new EbTag[] { new EbTag(0, (InlineTag)null) }, null);
            }
            else
            {
                toInsert = new EditContent("", null, new EbTag[] { new EbTag(0, tagToInsert.TagData) }, null);
            }

            targetEB.ReplaceSel(toInsert);

            return true;
        }

        /// <summary>
        /// Keeps the target positions but gives each one the tag data of the source tag at the same
        /// index, truncating to the shorter list. Three target tags and two source tags give two
        /// tags, at the first two target positions.
        /// </summary>
        public static void OrderTargetTagsToSource(EbTag[] sTags, ref EbTag[] tTags)
        {
            if (sTags.Length == 0)
                return;

            if (tTags.Length == 0)
                return;

            int newCount = tTags.Length > sTags.Length ? sTags.Length : tTags.Length;

            EbTag[] fittedTags = new EbTag[newCount];

            for (int i = 0; i < newCount; i++)
            {
                fittedTags[i] = new EbTag(tTags[i].Pos, sTags[i].TagData);
            }

            tTags = fittedTags;
        }

        /// <summary>
        /// Gives the first and last index of the caret run, as computed inside the insert methods.
        /// Both are -1 when the list is empty or no tag lies before the caret.
        /// </summary>
        public static void GetTagSequenceBeforeCaret(List<EbTag> tags, int caret, out int startIndex, out int lastIndex)
        {
            if (tags == null || tags.Count == 0)
            {
                startIndex = -1;
                lastIndex = -1;
                return;
            }

            int lastOfTagsBeforeCaret = tags.FindLastIndex(tag => tag.Pos < caret);
            int firstOfTagsBeforeCaret = -1;

            if (lastOfTagsBeforeCaret != -1)
            {
                int pos = tags[lastOfTagsBeforeCaret].Pos;
                int i;
                for (i = lastOfTagsBeforeCaret - 1; i >= 0; i--)
                {
                    pos--;
                    if (pos != tags[i].Pos)
                        break;
                }
                firstOfTagsBeforeCaret = i + 1;
            }

            startIndex = firstOfTagsBeforeCaret;
            lastIndex = lastOfTagsBeforeCaret;
        }
    }
}
