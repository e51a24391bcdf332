/*
 * Drives edit boxes on shown forms by sending window messages to their window target, and checks
 * their highlights. The tests add a highlight over a selection, read its tooltip and comment guid
 * from a screen point, grow it by typing, and remove it. They also signal a double click on a
 * highlight and build a highlight array from row highlights by creator type name. MarkupBox
 * creates and focuses the box, pumps pending messages after each message it sends, and turns
 * character offsets into screen points. The collection definition keeps these tests from running
 * in parallel with each other.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bridarix.EditBox;
using Bridarix.Utils;
using MemoQ.CoreStructures;
using MemoQ.CoreStructures.RowDecorations;
using Xunit;

namespace Tests.EditBox
{
    /// <summary>
    /// The box's tests run alone: WinForms under Mono takes one UI thread at a time.
    /// </summary>
    [CollectionDefinition("EditBoxMarkup", DisableParallelization = true)]
    public class EditBoxMarkupCollection
    {
    }

    /// <summary>
    /// An edit box made as a caller makes it, shown on a form, with keys sent to its window.
    /// </summary>
    class MarkupBox : IDisposable
    {
        public readonly Form Form = new Form();
        public readonly IEditBox Box;
        public Control Control { get { return (Control)Box; } }

        public MarkupBox(string text)
        {
            Box = EditBoxFactory.Create(new Language("eng-US"));
            Box.GraphicsProvider = new GraphicsProvider();
            Box.AppearanceOptions = new Appearance();
            Box.MaxHeight = 100;
            Box.SetSize(400, 40);
            Box.SetContent(new EditContent(text), false);
            // With a manual start position the form takes the Location given, so its client area
            // starts at a known screen place.
            Form.StartPosition = FormStartPosition.Manual;
            Form.Location = new Point(0, 0);
            Form.Controls.Add(Control);
            Form.Show();
            Box.SetFocus();
            // DoEvents processes the messages queued by Show and SetFocus before any test input is
            // sent.
            Application.DoEvents();
        }

        public void Type(string s)
        {
            foreach (char c in s)
                Send((int)WM.WM_CHAR, c);
        }

        public void Key(Keys k, int msg = (int)WM.WM_KEYDOWN)
        {
            Send(msg, (int)k);
        }

        public int Send(int msg, int wParam, int lParam = 0)
        {
            Message m = Message.Create(Control.Handle, msg, new IntPtr(wParam), new IntPtr(lParam));
            // OnMessage runs the box's own handling of the message synchronously, and the reply is
            // read from m.Result after the pump.
            Control.WindowTarget.OnMessage(ref m);
            Application.DoEvents();
            return m.Result.ToInt32();
        }

        /// <summary>
        /// Screen point quarters/4 into the character at pos (EM_POSFROMCHAR gives client x, y).
        /// </summary>
        public Point ScreenPointOf(int pos, int quarters = 1)
        {
            int a = Send((int)WM.EM_POSFROMCHAR, pos), b = Send((int)WM.EM_POSFROMCHAR, pos + 1);
            // The x value lies between the left edges of pos and pos+1 in steps of a quarter. With
            // a at 100, b at 120 and quarters at 3, x = 100 + 20 * 3 / 4 = 115, three quarters of
            // the way into the character.
            int x = (a & 0xFFFF) + ((b & 0xFFFF) - (a & 0xFFFF)) * quarters / 4;
            // The y value comes from the high word of pos's answer plus half a line height, which
            // puts the point in the middle of the line.
            return Control.PointToScreen(new Point(x, (a >> 16) + Box.LineHeight / 2));
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }

    [Collection("EditBoxMarkup")]
    public class HighlightTests
    {
        [Fact]
        public void HighlightAddedToSelectionReadsBackWithTooltipAndGrowsWhenTypedInto()
        {
            using (MarkupBox mb = new MarkupBox("Press Save now"))
            {
                Guid key = Guid.NewGuid();
                HLObject comment = new HLObject();
                comment.Add(key, new HLItemText(9, "Check the term"));
                mb.Box.SetSelection(6, 10);
                // The returned array has one entry per position. Only positions 6 to 9 carry the
                // key, so the selection end of 10 is exclusive.
                HLObject[] hls = mb.Box.AddHLToSelection(comment);

                Assert.Equal(new[] { false, true, true, true, true, false },
                    new[] { 5, 6, 7, 8, 9, 10 }.Select(i => hls[i] != null && hls[i].ContainsKey(key)));
                Assert.Equal("Check the term", hls[7].TooltipText(true));
                Assert.True(mb.Box.Content.Attrs[7].getHL(9));
                // TopMostCommentGuidAtPos works from a screen point, which is why the character
                // offset goes through ScreenPointOf.
                Assert.Equal(key, mb.Box.TopMostCommentGuidAtPos(mb.ScreenPointOf(7)));

                // A character typed inside the highlight takes it over.
                mb.Box.SetCaret(8);
                mb.Type("x");
                // The x typed at 8 pushes the later characters right, and its own entry at 8
                // carries the same comment.
                Assert.Equal("Check the term", mb.Box.HLList[8].TooltipText(true));

                Assert.True(mb.Box.RemoveHL(key));
                Assert.False(mb.Box.Content.Attrs[7].getHL(9));
                // With the highlight removed, the same point gives Guid.Empty.
                Assert.Equal(Guid.Empty, mb.Box.TopMostCommentGuidAtPos(mb.ScreenPointOf(7)));
            }
        }

        [Fact]
        public void ADoubleClickOnTheRightHalfOfAHighlightsLastLetterSignalsIt()
        {
            using (MarkupBox mb = new MarkupBox("Press Save now"))
            {
                HLObject term = new HLObject();
                term.Add(Guid.NewGuid(), new HLItemText(9, "Term"));
                mb.Box.SetSelection(6, 10);
                mb.Box.AddHLToSelection(term);
                // Type 9 is enabled here, matching the type of the added item.
                mb.Box.EnabledSignalHighlightDoubleClick = new[] { 9 };
                int signalled = -1;
                mb.Box.SignalHighlightDoubleClick += (type, pos) => signalled = pos;

                // Three quarters into character 9, the last letter of Save, lies in its right
                // half. The point is made client-relative because the mouse message's lParam packs
                // x low and y high.
                Point p = mb.Control.PointToClient(mb.ScreenPointOf(9, 3));
                mb.Send((int)WM.WM_LBUTTONDBLCLK, 1, p.X | (p.Y << 16));

                Assert.Equal(9, signalled);
            }
        }

        /// <summary>
        /// Serves as both creator and creator object, and the assertion on term hit shows that
        /// GetText2's segment text becomes the tooltip.
        /// </summary>
        private class Creator : IHighlightCreator, IHighlightCreatorObject
        {
            public IHighlightCreatorObject GetCreatorObject() { return this; }
            public Segment GetText2
            {
                get
                {
                    SegmentBuilder b = new SegmentBuilder();
                    b.AppendString("term hit");
                    return b.ToSegment();
                }
            }
        }

        [Fact]
        public void GetNEHLArrayMapsHighlightsByCreatorTypeName()
        {
            HLObject[] hls = SegmentConverter.GetNEHLArray(
                new[] { new Highlight(2, 3, new Creator()), new Highlight(0, 1, new Creator()), new Highlight(1, 1, null) },
                new System.Collections.Generic.Dictionary<string, int> { { "Creator", 4 } });
            // Highlight(2, 3) covers positions 2 to 4 and Highlight(0, 1) covers position 0. Both
            // map through the name Creator to type 4, which is 16 as a bit. The null-creator entry
            // at 1 adds nothing, so that position reads 0.
            Assert.Equal(new ulong[] { 16, 0, 16, 16, 16 }, HLObject.ExtractFields(hls));
            Assert.Equal("term hit", hls[3].TooltipText(false));
            // With no mapping for the name Creator, every entry stays null.
            Assert.Empty(SegmentConverter.GetNEHLArray(new[] { new Highlight(2, 3, new Creator()) },
                new System.Collections.Generic.Dictionary<string, int>()).Where(h => h != null));
        }
    }
}
