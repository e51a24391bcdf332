using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Bridarix.EditBox;
using Bridarix.Utils;
using MemoQ.CoreStructures;
using Xunit;

namespace Tests.EditBox
{
    /// <summary>
    /// Text layout as the edit box does it (Uniscribe calls served by the native stand-in): a click
    /// placing the caret, offsets to x and back through the box's UniscribeData.
    /// </summary>
    public class LayoutTests
    {
        /// <summary>
        /// Paints the box as a WM_PAINT on Windows does (under Mono a RichTextBox subclass gets no
        /// OnPaint); painting records the selection's rectangle.
        /// </summary>
        private static void Paint(Control c)
        {
            // The paint goes to a throwaway bitmap of the control's size; only the selection
            // rectangle that painting records is used afterwards.
            using (Bitmap bmp = new Bitmap(c.Width, c.Height))
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
            {
                // OnPaint is protected on Control, so it is found and invoked by reflection.
                typeof(Control).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(c, new object[] { new PaintEventArgs(g, c.ClientRectangle) });
            }
        }

        /// <summary>
        /// words[0] tag-open words[1] tag-close words[2].
        /// </summary>
        private static EditContent Content(params string[] words)
        {
            SegmentBuilder b = new SegmentBuilder();
            b.AppendString(words[0]);
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Opening, "b", null), false, false, false, false, false);
            b.AppendString(words[1]);
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Closing, "b", null), false, false, false, false, false);
            b.AppendString(words[2]);
            // Offsets: words[0] first, then one marker for the opening tag, words[1], one marker
            // for the closing tag, and words[2].
            return SegmentConverter.Segment2Content(b.ToSegment());
        }

        private static int Send(IEditBox box, int msg, int wParam, int lParam = 0)
        {
            Message m = Message.Create(((Control)box).Handle, msg, (IntPtr)wParam, (IntPtr)lParam);
            ((Control)box).WindowTarget.OnMessage(ref m);
            return m.Result.ToInt32();
        }

        /// <summary>
        /// These are the standard edit control message numbers. EM_EXLINEFROMCHAR takes its
        /// character offset in lParam rather than wParam, which is why the check below passes -1 as
        /// the last argument.
        /// </summary>
        private const int EM_LINEINDEX = 0xBB, EM_LINEFROMCHAR = 0xC9, EM_POSFROMCHAR = 0xD6, EM_EXLINEFROMCHAR = 0x436;

        /// <summary>
        /// A shown box two lines high holding five lines of plain text; its first offsets on lines 1 and 2.
        /// </summary>
        private static Form Lines(out IEditBox box, out int line1, out int line2)
        {
            box = EditBoxFactory.Create(new Language("eng-US"));
            box.GraphicsProvider = new GraphicsProvider();
            box.AppearanceOptions = new Appearance();
            box.MaxHeight = 40;
            box.SetSize(150, 40);
            box.SetContent(new EditContent("Press Save to keep all of the changes you made to the file today."), false);
            Form form = new Form();
            form.Controls.Add((Control)box);
            form.Show();
            Application.DoEvents();
            IEditBox b = box;
            // Offsets are scanned from 0 and the first one on each line is kept. First throws if
            // the text wraps onto fewer than three lines.
            line1 = Enumerable.Range(0, box.ContentSize).First(k => Send(b, EM_LINEFROMCHAR, k) == 1);
            line2 = Enumerable.Range(0, box.ContentSize).First(k => Send(b, EM_LINEFROMCHAR, k) == 2);
            return form;
        }

        [Fact]
        public void LineIndexGivesTheFirstOffsetOfTheLineAndOfTheCaretsLine()
        {
            IEditBox box;
            int line1, line2;
            using (Lines(out box, out line1, out line2))
            {
                // EM_LINEINDEX with a line number in wParam answers that line's first offset.
                Assert.Equal(line1, Send(box, EM_LINEINDEX, 1));
                Assert.Equal(line2, Send(box, EM_LINEINDEX, 2));
                box.SetCaret(line2 + 2);
                Assert.Equal(line2, Send(box, EM_LINEINDEX, -1));
            }
        }

        [Fact]
        public void LineFromCharMinusOneIsTheCaretsLineWithTrackedDeletions()
        {
            IEditBox box;
            int line1, line2;
            using (Lines(out box, out line1, out line2))
            {
                box.SetTrackingBase(box.Content, false);
                // SetTrackingBase records the current content before the first six characters are
                // replaced by nothing. The test then only requires that -1 and the caret's
                // explicit offset give the same line.
                box.Replace(0, 6, "");
                box.SetCaret(line2);
                int caretLine = Send(box, EM_LINEFROMCHAR, line2);
                Assert.Equal(caretLine, Send(box, EM_LINEFROMCHAR, -1));
                Assert.Equal(caretLine, Send(box, EM_EXLINEFROMCHAR, 0, -1));
            }
        }

        [Fact]
        public void PosFromCharAnswersClientCoordinatesOfAScrolledBox()
        {
            IEditBox box;
            int line1, line2;
            using (Lines(out box, out line1, out line2))
            {
                // Setting VPos to one line height scrolls the box by a line, so EM_POSFROMCHAR
                // must answer coordinates in the scrolled client area.
                box.VPos = box.LineHeight;
                int p = Send(box, EM_POSFROMCHAR, line2 + 1);
                // The click lands mid-line at the left edge of offset line2+1, so the caret goes
                // before that character.
                box.SimulateClick(p & 0xFFFF, (p >> 16) + box.LineHeight / 2);
                Assert.Equal(line2 + 1, box.InsPos);
            }
        }

        [Theory]
        [InlineData(false, "Press ", "Save", " to keep all of the changes you made.")]
        [InlineData(true, "\u05E9\u05DC\u05D5\u05DD ", "\u05E2\u05D5\u05DC\u05DD", " \u05D8\u05D5\u05D1 \u05DE\u05D0\u05D3 \u05DC\u05DB\u05D5\u05DC\u05DD \u05E9\u05DD")]
        public void ClickOnACharacterPutsTheCaretOnItsNearerEdgeOnEveryLine(bool rtl, string before, string tagged, string after)
        {
            IEditBox box = EditBoxFactory.Create(new Language(rtl ? "heb-IL" : "eng-US"));
            box.GraphicsProvider = new GraphicsProvider();
            box.AppearanceOptions = new Appearance();
            box.MaxHeight = 100;
            box.SetSize(150, 100);
            EditContent content = Content(before, tagged, after);
            box.SetContent(content, rtl);
            using (Form form = new Form())
            {
                form.Controls.Add((Control)box);
                form.Show();
                Application.DoEvents();
                // lastLeft is the edge the next character must not cross: the previous right edge
                // in left-to-right text, the previous left edge in right-to-left. A change of Y
                // starts a new line and resets it to the opposite extreme, so the first character
                // on each line always passes.
                int lastLeft = 0, lastY = -1, lines = 0;
                for (int k = 0; k < content.Text.Length; k++)
                {
                    // Selecting just k to k+1 and painting makes SelectionRectangle that one
                    // character's box.
                    box.SetSelection(k, k + 1);
                    Paint((Control)box);
                    Rectangle r = box.SelectionRectangle();
                    box.ClearSelection();
                    // Characters follow each other to the right (left in a right-to-left segment).
                    if (r.Y != lastY)
                    {
                        lines++;
                        lastY = r.Y;
                        lastLeft = rtl ? int.MaxValue : int.MinValue;
                    }
                    Assert.True(rtl ? r.Right <= lastLeft : r.Left >= lastLeft, "char " + k + " at " + r);
                    lastLeft = rtl ? r.Left : r.Right;
                    // The leading edge is where the character starts in reading order, one pixel
                    // inside, because Right is exclusive. A character with Left 40 and Right 48 is
                    // clicked at 40 and 47 in left-to-right text, expecting the caret at k and
                    // then at k+1.
                    int leading = rtl ? r.Right - 1 : r.Left, trailing = rtl ? r.Left : r.Right - 1;
                    box.SimulateClick(leading, r.Y + r.Height / 2);
                    Assert.Equal(k, box.InsPos);
                    box.SimulateClick(trailing, r.Y + r.Height / 2);
                    Assert.Equal(k + 1, box.InsPos);
                }
                // A 150-wide box has to wrap this text, and at least two distinct Y values show
                // that clicks were checked on more than one line.
                Assert.True(lines >= 2, lines + " lines");
            }
        }
    }
}
