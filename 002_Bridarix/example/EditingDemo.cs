using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Bridarix.Utils;
using MemoQ.CoreStructures;

namespace Bridarix.EditBox.Example
{
    /// <summary>
    /// EditBoxExample.exe editing: the box with the keys a caller binds. Ctrl+Z/Ctrl+Y undo and
    /// redo one step of the box's undo items, Ctrl+C/Ctrl+X/Ctrl+V copy, cut and paste (the box's
    /// own format with tags, and plain text for the field below), Shift+F3 cycles the case of the
    /// word or selection, F9 makes the current text the tracking base, Ctrl+F5 turns tracking off
    /// and on, F10 reverts to the base, Esc closes. Words drag with the mouse (Ctrl copies). The line below
    /// the box shows the box's segment, since the box itself does not paint under Mono; each
    /// action and the final segment are printed.
    /// </summary>
    static class EditingDemo
    {
        public static int Run()
        {
            Application.EnableVisualStyles();

            SegmentBuilder b = new SegmentBuilder();
            b.AppendString("Press ");
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Opening, "b", null), false, false, false, false, false);
            b.AppendString("Save");
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Closing, "b", null), false, false, false, false, false);
            b.AppendString(" to keep the changes.");
            IEditBox box = SegmentDemo.CreateBox(new Language("eng-US"), b.ToSegment(), false, 460);
            Control control = (Control)box;
            control.Location = new Point(10, 10);

            EditingForm form = new EditingForm(box);
            form.Text = "Edit box: editing";
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(0, 0);
            form.ClientSize = new Size(480, 180);
            // Under Mono the box gets no paint message; its own drawing is copied here, painted as
            // a paint message would.
            System.Reflection.MethodInfo onPaint = typeof(Control).GetMethod("OnPaint", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            PictureBox mirror = new PictureBox { Location = new Point(10, 56), Size = control.Size, BorderStyle = BorderStyle.FixedSingle };
            Label state = new Label { Location = new Point(10, 110), Size = new Size(460, 36) };
            TextBox elsewhere = new TextBox { Location = new Point(10, 150), Size = new Size(460, 24) };
            form.Controls.AddRange(new Control[] { control, mirror, state, elsewhere });

            string last = null;
            Timer show = new Timer { Interval = 200 };
            show.Tick += (s, e) =>
            {
                string now = SegmentDemo.Describe(box.Segment) + (box.TrackChanges ? "  [tracking]" : "");
                state.Text = now;
                Bitmap shot = new Bitmap(control.Width, control.Height);
                using (Graphics g = Graphics.FromImage(shot))
                    onPaint.Invoke(control, new object[] { new PaintEventArgs(g, control.ClientRectangle) });
                if (mirror.Image != null)
                    mirror.Image.Dispose();
                mirror.Image = shot;
                if (now != last)
                    Console.WriteLine("Segment: " + now);
                last = now;
            };
            form.Shown += (s, e) =>
            {
                box.SetFocus();
                show.Start();
                // Where each word starts on the screen, for driving the demo with a pointer.
                string text = box.Content.Text;
                for (int i = 0; i < text.Length; i++)
                    if (char.IsLetter(text[i]) && (i == 0 || !char.IsLetter(text[i - 1])))
                        Console.Write((i == 0 ? "Words at: " : " ") + text.Substring(i).Split(' ', '\uFFFC', '.')[0] + "@" + form.ScreenPointOf(i).X + "," + form.ScreenPointOf(i).Y);
                Console.WriteLine();
            };
            box.DragDropH += (s, e, sink) =>
            {
                if (!sink)
                    Console.WriteLine("Dropped: " + e.Effect);
            };
            form.FormClosing += (s, e) => Console.WriteLine("Edited:  " + SegmentDemo.Describe(box.Segment) + "; field: " + elsewhere.Text);
            Application.Run(form);
            return 0;
        }

        /// <summary>
        /// The caller's side: undo steps from the box's undo items, and the key bindings.
        /// </summary>
        private class EditingForm : Form
        {
            private readonly IEditBox box;
            private readonly List<List<IUndoRedo>> undoSteps = new List<List<IUndoRedo>>();
            private readonly List<List<IUndoRedo>> redoSteps = new List<List<IUndoRedo>>();
            private EditContent trackingBase;

            public EditingForm(IEditBox box)
            {
                this.box = box;
                // A marked item starts a step; unmarked ones (further typed characters) join it.
                box.UndoRedoChanged += item =>
                {
                    if (item.Mark || undoSteps.Count == 0)
                        undoSteps.Add(new List<IUndoRedo>());
                    undoSteps[undoSteps.Count - 1].Add(item);
                    redoSteps.Clear();
                };
            }

            public Point ScreenPointOf(int pos)
            {
                Control c = (Control)box;
                Message m = Message.Create(c.Handle, (int)WM.EM_POSFROMCHAR, (IntPtr)pos, IntPtr.Zero);
                c.WindowTarget.OnMessage(ref m);
                int v = m.Result.ToInt32();
                return c.PointToScreen(new Point(v & 0xFFFF, (v >> 16) + box.LineHeight / 2));
            }

            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                if (keyData == Keys.Escape)
                {
                    Close();
                    return true;
                }
                if (ActiveControl != box)
                    return base.ProcessCmdKey(ref msg, keyData);
                switch (keyData)
                {
                    case Keys.Control | Keys.Z:
                        Step(undoSteps, redoSteps, "Undo");
                        return true;
                    case Keys.Control | Keys.Y:
                        Step(redoSteps, undoSteps, "Redo");
                        return true;
                    case Keys.Control | Keys.C:
                    case Keys.Control | Keys.X:
                        box.CopyToClipBoard(keyData == (Keys.Control | Keys.X));
                        Console.WriteLine("Clipboard text: " + Clipboard.GetText().Replace('\uFFFC', '#'));
                        return true;
                    case Keys.Control | Keys.V:
                        box.PasteFromClipBoard(true);
                        return true;
                    case Keys.Shift | Keys.F3:
                        box.ToggleCase();
                        return true;
                    case Keys.F9:
                        trackingBase = box.Content;
                        box.SetTrackingBase(trackingBase, true);
                        Console.WriteLine("Tracking base: " + trackingBase.Text.Replace('\uFFFC', '#'));
                        return true;
                    case Keys.F10:
                        if (trackingBase != null)
                            box.RevertToBase(trackingBase);
                        return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }

            private void Step(List<List<IUndoRedo>> from, List<List<IUndoRedo>> to, string what)
            {
                if (from.Count == 0)
                    return;
                List<IUndoRedo> step = from[from.Count - 1];
                from.RemoveAt(from.Count - 1);
                if (what == "Undo")
                    box.Undo(step);
                else
                    box.Redo(step);
                to.Add(step);
                Console.WriteLine(what + ": " + step[step.Count - 1].DisplayText);
            }
        }
    }
}
