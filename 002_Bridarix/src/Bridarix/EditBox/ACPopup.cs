/*
 * A drop-down that hosts a single control with no padding or margin; the caller sets its size
 * because AutoSize is off. Disposing the hosted control disposes the popup, and disposing the
 * popup disposes the hosted control. Content is set to null before that, so a later popup Dispose
 * does not reach it again. Opening is cancelled once the content is gone. Each visibility change
 * makes the window topmost and animates it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Bridarix.EditBox
{
    internal class ACPopup : ToolStripDropDown
    {
        public Control Content
        {
            get;
            private set;
        }

        private ToolStripControlHost _host;

        private IContainer components;

        public ACPopup(Control content)
        {
            InitializeComponent();

            // The null check runs after InitializeComponent, so the component container exists
            // even when this throws.
            if (content == null)
                throw new ArgumentNullException("content");
            this.Content = content;
            content.Location = Point.Empty;
            content.Disposed += (sender, e) =>
            {
                content = null;
                this.Dispose(true);
            };

            this.AutoSize = false;
            this.DoubleBuffered = true;
            this.ResizeRedraw = true;

            this.Padding = Padding.Empty;
            this.Margin = Padding.Empty;
            this._host = new ToolStripControlHost(content);
            this._host.Padding = Padding.Empty;
            this._host.Margin = Padding.Empty;
            this.Items.Add(this._host);

            this.SetStyle(ControlStyles.Selectable, false);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams res = base.CreateParams;
                // Extra extended window style bits are OR'ed into those from the base class.
                res.ExStyle |= 134742144;
                return res;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) components.Dispose();
                if (Content != null)
                {
                    var control = this.Content;
                    this.Content = null;
                    control.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Runs on hiding as well as showing.
            User32.SetTopMost(this);
            User32.AnimateWindow(this, 100);
        }

        protected override void OnOpening(CancelEventArgs e)
        {
            // A popup whose content is gone or being disposed refuses to open.
            if (this.Content.IsDisposed || this.Content.Disposing)
            {
                e.Cancel = true;
                return;
            }
            base.OnOpening(e);
        }
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            // Mono gives a shown drop-down the keyboard; a click on the item hands it back, so
            // the keys keep going to the edit box.
            base.OnItemClicked(new ToolStripItemClickedEventArgs(_host));
        }
        protected override void OnClosed(ToolStripDropDownClosedEventArgs e)
        {
            base.OnClosed(e);
        }
    }
}
