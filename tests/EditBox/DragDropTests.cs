/*
 * Simulates the end of a drag over an edit box by calling the control's protected drag handlers in
 * the order the system uses. The drop point comes from the box's own EM_POSFROMCHAR answer. One
 * test drops tagged content taken from another box, then checks the inserted tags, the resulting
 * selection and the box's drag events. The other drops plain text and then checks that a read-only
 * box refuses a drop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Bridarix.EditBox;
using Xunit;

namespace Tests.EditBox
{
    public class DragDropTests
    {
        /// <summary>
        /// Screen point on the line of the edit box at the left edge of character pos
        /// (EM_POSFROMCHAR).
        /// </summary>
        private static Point ScreenPointOf(IEditBox box, int pos)
        {
            Control c = (Control)box;
            Message m = Message.Create(c.Handle, (int)WM.EM_POSFROMCHAR, (IntPtr)pos, IntPtr.Zero);
            c.WindowTarget.OnMessage(ref m);
            int v = m.Result.ToInt32();
            // EM_POSFROMCHAR packs client x in the low 16 bits and y in the high 16. Adding half a
            // line height moves the point from the top of the line to its middle, so the hit test
            // lands on that line.
            return c.PointToScreen(new Point(v & 0xFFFF, (v >> 16) + box.LineHeight / 2));
        }

        /// <summary>
        /// Delivers enter, over and then drop (leave when over refused) to the box, as the system
        /// does when a drag ends over it.
        /// </summary>
        private static DragDropEffects Drop(IEditBox box, IDataObject data, int pos, int keyState)
        {
            Point p = ScreenPointOf(box, pos);
            // Copy and Move are allowed and no effect is preset, so whatever Effect holds after
            // OnDragOver is the box's own choice.
            DragEventArgs e = new DragEventArgs(data, keyState, p.X, p.Y, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.None);
            Call(box, "OnDragEnter", e);
            Call(box, "OnDragOver", e);
            DragDropEffects effect = e.Effect;
            // An Effect of None after OnDragOver counts as a refusal: the box gets OnDragLeave
            // with empty arguments, and OnDragDrop is never called.
            Call(box, effect == DragDropEffects.None ? "OnDragLeave" : "OnDragDrop", effect == DragDropEffects.None ? EventArgs.Empty : e);
            return effect;
        }

        private static void Call(IEditBox box, string name, EventArgs e)
        {
            // The drag handlers are protected members of Control, so they are found by reflection
            // and invoked on the box instance, which reaches its overrides.
            typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { e });
        }

        [Fact]
        public void WordDraggedFromAnotherBoxIsCopiedInWhereItIsDropped()
        {
            using (EditBoxHost source = new EditBoxHost(EditBoxHost.TaggedSegment()))
            using (EditBoxHost target = new EditBoxHost(EditBoxHost.Plain("Keep it")))
            {
                List<string> events = new List<string>();
                target.Box.DragOverH += (s, e, sink) => events.Add("over " + sink);
                target.Box.DragDropH += (s, e, sink) => events.Add("drop " + sink + " " + e.Effect);
                source.Box.SetSelection(6, 12);
                // The selection is offered under the FAEdit format as SelectedContent rather than
                // as text, and the assertion below shows the tags arriving intact.
                DataObject data = new DataObject("FAEdit", source.Box.SelectedContent);

                Assert.Equal(DragDropEffects.Copy, Drop(target.Box, data, 4, 8));
                Assert.Equal("Keep<b id=\"1\">Save</b> it", target.Text);
                // Each handler fires twice, first with the sink flag true and then false, and the
                // test pins that exact sequence.
                Assert.Equal(new[] { "over True", "over False", "drop True Copy", "drop False Copy" }, events);
                // The dropped content ends up selected: 4 to 10 covers the opening tag, Save and
                // the closing tag, six positions in all.
                Assert.Equal(4, target.Box.SelStart);
                Assert.Equal(10, target.Box.SelEnd);
            }
        }

        [Fact]
        public void PlainTextDropLosesLineBreaksAndReadOnlyBoxRefusesIt()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain("ab")))
            {
                Assert.Equal(DragDropEffects.Copy, Drop(h.Box, new DataObject(DataFormats.UnicodeText, "x\r\ny"), 1, 0));
                // CR and LF each become a space, so dropping x CR LF y at offset 1 of ab gives a,
                // x, two spaces, y, b.
                Assert.Equal("ax  yb", h.Text);
                h.Box.ReadOnly = true;
                Assert.Equal(DragDropEffects.None, Drop(h.Box, new DataObject(DataFormats.UnicodeText, "z"), 1, 0));
                Assert.Equal("ax  yb", h.Text);
            }
        }
    }
}
