using System;
using System.Drawing;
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
            using (Bitmap bmp = new Bitmap(c.Width, c.Height))
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
            {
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
            return SegmentConverter.Segment2Content(b.ToSegment());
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
                int lastLeft = 0, lastY = -1, lines = 0;
                for (int k = 0; k < content.Text.Length; k++)
                {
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
                    int leading = rtl ? r.Right - 1 : r.Left, trailing = rtl ? r.Left : r.Right - 1;
                    box.SimulateClick(leading, r.Y + r.Height / 2);
                    Assert.Equal(k, box.InsPos);
                    box.SimulateClick(trailing, r.Y + r.Height / 2);
                    Assert.Equal(k + 1, box.InsPos);
                }
                Assert.True(lines >= 2, lines + " lines");
            }
        }
    }
}
