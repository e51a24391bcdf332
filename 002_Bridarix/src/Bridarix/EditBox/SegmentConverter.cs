using System.Collections.Generic;
using System.Collections;
using System.Text;
using MemoQ.CoreStructures.RowDecorations;
using Uniscribe;


namespace Bridarix.EditBox
{
    public class SegmentConverter
    {
        /// <summary>
        /// Returns one entry per character position, each holding the convTable values and creator
        /// texts of all highlights covering it; uncovered positions stay null. The length is the
        /// last covered index plus one, never less than one. Example: highlights (Start 2, Length
        /// 3) and (Start 0, Length 1) give 5 entries. Highlights without a creator object, or whose
        /// creator type name is not in convTable, are skipped.
        /// </summary>
        public static HLObject[] GetNEHLArray(IEnumerable<Highlight> highLights, Dictionary<string, int> convTable)
        {
            int firstEmptyArrayFrameNumber = 0;
            if (highLights != null)
                foreach (Highlight hl in highLights)
                    if (hl.Start + hl.Length - 1 > firstEmptyArrayFrameNumber) //which is the last non-empty character
                        firstEmptyArrayFrameNumber = hl.Start + hl.Length - 1;

            int hlType;
            HLObject[] res = new HLObject[firstEmptyArrayFrameNumber + 1]; //a filled array of nulls

            if (highLights != null)
                foreach (Highlight hl in highLights)
                    if (hl.Creator != null && hl.Creator.GetCreatorObject() != null
                        && convTable.TryGetValue(hl.Creator.GetCreatorObject().GetType().Name, out hlType))
                    {
                        // A zero-length highlight adds nothing.
                        for (int i = hl.Start; i != hl.Start + hl.Length; i++)
                        {
                            string hlText = "";

                            if (hl.Creator != null && hl.Creator.GetCreatorObject() != null
                                && hl.Creator.GetCreatorObject().GetText2 != null
                                && hl.Creator.GetCreatorObject().GetText2.Text != null)
                                hlText = hl.Creator.GetCreatorObject().GetText2.Text.ToString();
                            if (res[i] == null)
                                res[i] = new HLObject();
                            res[i].AddItem(hlType, hlText);
                        }
                    }
            return res;
        }


        /// <summary>
        /// Converting a MemoQ Segment to a ContentObject the EditBox can use.
        /// </summary>
        /// <param name="s">The segmnet to convert.</param>
        /// <returns>The converted EditContent.</returns>
        public static EditContent Segment2Content(MemoQ.CoreStructures.Segment s)
        {
            Attr curAttrs = Attr.Default;
            List<Attr> attrs = new List<Attr>(s.Text.Length);
            StringBuilder sb = new StringBuilder(s.Text.StoredText);
            List<InlineObject> tags = new List<InlineObject>();

            // Exactly one Attr is added per character, tag positions included, so attrs stays
            // index-aligned with the text.
            for (int i = 0; i < s.Text.Length; ++i)
            {
                MemoQ.CoreStructures.FormattedChar uc = s[i];
                if (uc.IsMarker)
                {
                    // replace tag with EmbeddedObject
                    sb[i] = InlineObject.PlaceHolder; // EmbeddedObject char
                    // Each tag keeps its text index. A structural tag gets no tag data, which is
                    // how Content2Segment tells the two kinds apart.
                    if (uc.IsStructuralTag)
                        tags.Add(new EbTag(i));
                    else
                        tags.Add(new EbTag(i, s.GetInlineTagAtPos(i)));
                }
                curAttrs.bold = uc.IsFmtBold;
                curAttrs.italic = uc.IsFmtItalic;
                curAttrs.underline = uc.IsFmtUnderline;
                curAttrs.sub = uc.IsFmtSub;
                curAttrs.super = uc.IsFmtSuper;
                attrs.Add(curAttrs);
            }
            return new EditContent(sb.ToString(), attrs.ToArray(), tags.ToArray(), null);
        }

        /// <summary>
        /// Hungarian:
        /// Visszaalakítja kapott EditContent tartalmat egy Segment-re
        /// </summary>
        /// <param name="c">Az alakítandó EditContent</param>
        /// <returns>Az átalakított Segment</returns>
        public static MemoQ.CoreStructures.Segment Content2Segment(EditContent c)
        {
            // Runs before the arrays below are sized from c.Length and c.Text.
            c.ComposeHangul();
            byte[] charFormats = new byte[c.Length]; // formattags as integers from c.Text

            // Format bits are bold 0x01, italic 0x02, underline 0x04, super 0x08 and sub 0x10;
            // 0x20 is added below for tag positions. Bold plus underline gives 0x05.
            for (int i = 0; i < c.Attrs.Length; ++i)
            {
                byte curByte = 0;
                if (c.Attrs[i].bold)
                    curByte |= 0x01;
                if (c.Attrs[i].italic)
                    curByte |= 0x02;
                if (c.Attrs[i].underline)
                    curByte |= 0x04;
                if (c.Attrs[i].super)
                    curByte |= 0x08;
                if (c.Attrs[i].sub)
                    curByte |= 0x10;
                charFormats[i] = curByte;
            }
            StringBuilder sb = new StringBuilder(c.Text);
            bool[] bEmbedded = new bool[sb.Length];
            List<MemoQ.CoreStructures.InlineTag> itags = new List<MemoQ.CoreStructures.InlineTag>();

            // bEmbedded separates tag positions from U+FFFC or U+FFFD typed as ordinary text,
            // which go through AppendChar.
            for (int i = 0; i < c.Tags.Length; ++i)
            {
                EbTag eb = c.Tags[i] as EbTag;
                charFormats[eb.Pos] |= 0x20; // isMarker
                if (eb.TagData == null)
                {
                    sb[eb.Pos] = (char)0xFFFC; // structural tag marker
                    bEmbedded[eb.Pos] = true;
                }
                else
                {
                    sb[eb.Pos] = (char)0xFFFD; // inline tag marker
                    bEmbedded[eb.Pos] = true;
                    // Inline tag data is queued in Tags order but taken back in text order, so
                    // Tags must be sorted by Pos for each tag to get its own data.
                    itags.Add(eb.TagData);
                }
            }
            MemoQ.CoreStructures.SegmentBuilder sbuilder = new MemoQ.CoreStructures.SegmentBuilder();
            int itagPtr = 0;
            for (int i = 0; i != sb.Length; ++i)
            {
                char c1 = sb[i];
                bool isEmbedded = bEmbedded[i];
                if (isEmbedded && c1 == 0xFFFC)
                    sbuilder.AppendStructuralTag(false, false, false, false, false);
                else
                    if (isEmbedded && c1 == 0xFFFD)
                        sbuilder.AppendInlineTag(itags[itagPtr++], false, false, false, false, false);
                    else
                        sbuilder.AppendChar(c1, charFormats[i]);
            }
            sbuilder.BackPropFormatsToTags();
            return sbuilder.ToSegment();
        }
    }
}
