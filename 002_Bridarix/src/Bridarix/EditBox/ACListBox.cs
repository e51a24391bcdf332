/*
 * A list control for autocomplete lines that paints through an off-screen bitmap. SetContent
 * builds a UniscribeData layout from an EditContent with the fonts last made by the
 * GraphicsProvider setter. It then sizes the control to what RenderACList reports, within MaxSize,
 * and asks for a repaint. Each state change sets _ToDraw and invalidates. OnPaint rebuilds the
 * bitmap via _Draw only when that flag is set or no bitmap exists, then copies it to the screen.
 * The selected and hovered lines are stored as indices, with -1 meaning none, and drawn as bands
 * beneath the text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bridarix.EditBox
{
    using MemoQ.CoreStructures;
    using Uniscribe;
    using Bridarix.Utils;

    internal class ACListBox : UserControl
    {
        protected override void WndProc(ref Message m)
        {
            #region Prevent an error when scrolling
            
            // Answering WM_ERASEBKGND with zero skips the default background erase. OnPaint covers
            // the whole client area with the buffered bitmap anyway.
            if (m.Msg == User32.WM_ERASEBKGND)
            {
                m.Result = (IntPtr)0;
                return;
            }

            #endregion

            base.WndProc(ref m);
        }
        void _InitializeComponent()
        {
            this.SuspendLayout();

            this.AllowDrop = true;
            this.AutoSize = false;
            this.Margin = new Padding(0);
            this.Name = "ACListBox";
            this.Size = new Size(170, 84);

            this.ResumeLayout(false);
        }
        /// <summary>
        /// Each tab, CR and LF becomes one space. For example, "a\tb\r\n" becomes "a b  " with the
        /// same length.
        /// </summary>
        static string _PurgeSpecialChars(string s)
        {
            s = s.Replace("\t", " ");
            s = s.Replace("\r", " ");
            s = s.Replace("\n", " ");
            return s;
        }

        /// <summary>
        /// Raised after the buffered image is drawn, with the same PaintEventArgs, so subscribers
        /// paint on top of the list.
        /// </summary>
        internal event PaintEventHandler PaintExternal;

        bool _test = false;
        bool _disposed = false;

        int _XBORDER = 5; // left/right border width
        int _YBORDER = 0; // top/bottom border width

        /// <summary>
        /// Line indices into the rendered list; -1 means no line.
        /// </summary>
        int _selectLine = -1;
        int _hoverLine = -1;

        EditBoxCore _host;
        EditBoxOptions _options;

        /// <summary>
        /// Off-screen image matching the client rectangle; OnPaint reallocates it on every full
        /// redraw.
        /// </summary>
        Bitmap _dbbmp;

        IGraphicsProvider _gp;
        /// <summary>
        /// Copied from the layout in SetContent and zero before the first call, which _OffsetToLine
        /// checks for.
        /// </summary>
        int _lineHeight;

        UscFonts _uscFonts;

        UniscribeData _uscdata;

        /// <summary>
        /// The list keeps its own EditBoxOptions and forwards TagText requests to the host's
        /// handler. Clearing Selectable stops the control from being selected.
        /// </summary>
        internal ACListBox(EditBoxCore host)
        {
            _host = host;

            _options = new EditBoxOptions();
            _options.TagText += new TagTextHandler(_host.ebop_TagText);

            _InitializeComponent();
            this.SetStyle(ControlStyles.Selectable, false);
        }
        ~ACListBox()
        {
            this.Dispose(false);
        }
        protected override Cursor DefaultCursor
        {
            get
            {
                return Cursors.Arrow;
            }
        }
        /// <summary>
        /// The _disposed flag lets the body run once. The layout, fonts and bitmap are released
        /// only on the explicit path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                if (_uscdata != null)
                    _uscdata.Dispose();
                if (_uscFonts != null)
                    _uscFonts.Dispose();
                if (_dbbmp != null)
                    _dbbmp.Dispose();

                GC.SuppressFinalize(this);
            }

            _disposed = true;
            base.Dispose(disposing);
        }

        #region Support

        internal int XBorder
        {
            get
            {
                return _XBORDER;
            }
        }
        internal int YBorder
        {
            get
            {
                return _YBORDER;
            }
        }
        Size MaxSize
        {
            get
            {
                // Max size is a third of the screen width / screen height - LineHeight

                Size viewportSize = Screen.FromControl(this).Bounds.Size;

                // For a 1920x1080 screen and 20-pixel lines, the limit is 640x1060.
                return new Size(viewportSize.Width / 3, viewportSize.Height - this.LineHeight);
            }
        }

        internal bool Test
        {
            get
            {
                return _test;
            }
            // Also mirrors the flag into Options.Test and marks the bitmap dirty, without
            // invalidating.
            set
            {
                _test = value;
                _ToDraw = true;
                Options.Test = value;
            }
        }
        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                base.BackColor = value;
                // In test mode this reapplies UseBackColor so that the BGColor setter copies the
                // new color into Options.BackColor.
                if (Test)
                    BGColor = EditBoxColors.UseBackColor;
            }
        }
        internal IGraphicsProvider GraphicsProvider
        {
            // Write-only. It copies the non-printable setting, forces tags to show as text, and
            // rebuilds the fonts; the next SetContent uses them.
            set
            {
                _gp = value;
                _options.ShowNonPrintable = _gp.ShowNonPrintable;
                _options.TagState = InlineTagShowState.Text;
                _InitFonts();

            }
        }
        internal IAppearanceOptions AppearanceOptions
        {
            set
            {
                _options.AppearanceOptions = value;
                _options.BackColor = this.BackColor;
                _options.BGColor = EditBoxColors.UseBackColor; // The new back color is registered
                // Existing tags in the current layout are recolored to match the new appearance.
                if (_uscdata != null)
                    _uscdata.ReColorTags();
                _ToDraw = true;
                this.Invalidate();
            }
        }

        internal EditBoxColors BGColor
        {
            get
            {
                return Options.BGColor;
            }
            set
            {
                // In test mode Options.BackColor follows the choice: UseBackColor gives the
                // control's BackColor, and any other value gives Transparent.
                if (Test)
                    Options.BackColor = (value == EditBoxColors.UseBackColor) ? this.BackColor : Color.Transparent;

                if (Options.BGColor != value)
                {
                    Options.BGColor = value;
                    _ToDraw = true;
                    this.Invalidate();
                }
            }
        }

        int _OffsetToLine(int pos)
        {
            if (_lineHeight == 0)
                return 0;

            if (_uscdata == null)
                return 0;

            bool lead = true;

            int x;
            int y;

            _uscdata.OffsetToXY(pos, ref lead, out x, out y);

            y = y - YBorder;

            return y / _lineHeight;
        }
        /// <summary>
        /// Without a layout, the position falls back to the top-left inner corner at the borders.
        /// </summary>
        void _OffsetToXY(int pos, out int x, out int y)
        {
            x = XBorder;
            y = YBorder;

            bool lead = true;

            if (_uscdata != null)
                _uscdata.OffsetToXY(pos, ref lead, out x, out y);
        }
        /// <summary>
        /// Dirty flag for the buffered bitmap, cleared only at the end of _Draw.
        /// </summary>
        bool _ToDraw
        {
            get { return _toDraw; }
            set
            {
                _toDraw = value;
            }
        }
        bool _toDraw;

        internal void SetContent(EditContent content, bool RTL, bool CJK)
        {
            // _uscFonts is created only by the GraphicsProvider setter. The old layout is disposed
            // first: it disposes the fonts too, and they are made again on first use.
            if (_uscdata != null)
                _uscdata.Dispose();
            _uscdata = new UniscribeData(content.Text, content.Attrs, content.Tags, _uscFonts, (byte)(RTL ? 1 : 0), CJK, _options);
            // The line height is read only after the layout has been built and prepared.
            _uscdata.CreateTruncBmp(true);

            _lineHeight = _uscdata.LineHeight;

            // Size of the non-client frame, removed from the limit so that the outer size stays
            // within MaxSize.
            Size clientSizeMargin = this.Size - this.ClientRectangle.Size;

            var maxsize = MaxSize;

            Rectangle clientRect = new Rectangle(0, 0, maxsize.Width - clientSizeMargin.Width, maxsize.Height - clientSizeMargin.Height);

            #region Adjust to borders

            // Borders are removed before layout and added back after it. With a 640-pixel limit,
            // no frame and a 5-pixel XBORDER, the layout gets 630. A 200x60 result then makes the
            // control 210x60.
            clientRect.Inflate(-_XBORDER, -_YBORDER);

            #endregion

            #region Render

            Size clientSize = _uscdata.RenderACList(clientRect) + new Size(2 * _XBORDER, 2 * _YBORDER);

            #endregion

            Size = clientSize;
            // Keeps the control from being shrunk below the laid-out size.
            MinimumSize = clientSize;

            _ToDraw = true;

            this.Invalidate();
        }

        /// <summary>
        /// Integer division picks the line: y = 45 with 20-pixel lines gives 2. Points below the
        /// last line clamp to LineCount - 1.
        /// </summary>
        internal int LineFromPoint(Point pt)
        {
            int line = (pt.Y - _YBORDER) / LineHeight;

            if (line < LineCount)
                return line;
            else
                return LineCount - 1;
        }
        /// <summary>
        /// Repaints only on a real change while a layout exists, and returns the argument in every
        /// case.
        /// </summary>
        internal int SelectLine(int line)
        {
            if (line != _selectLine && _uscdata != null)
            {
                _selectLine = line;
                _ToDraw = true;
                this.Invalidate();
            }

            return line;
        }
        internal int SetHoverLine(int line)
        {
            if (line != _hoverLine && _uscdata != null)
            {
                _hoverLine = line;
                _ToDraw = true;
                this.Invalidate();
            }

            return line;
        }
        internal EditBoxOptions Options
        {
            get
            {
                return _options;
            }
        }
        /// <summary>
        /// Sets a property of EditBoxOptions by reflection, so the name must be a public property
        /// that takes a bool. An unknown name makes GetProperty return null, and the next call
        /// throws.
        /// </summary>
        internal void SetOption(string name, bool value)
        {
            var p = typeof(EditBoxOptions).GetProperty(name);
            p.SetValue(_options, value, null);
            _ToDraw = true;
            this.Invalidate();
        }

        /// <summary>
        /// Expects _dbbmp to exist; OnPaint creates it first. Painting runs in order: background,
        /// selection band, hover band, then text on top. At design time it returns before clearing
        /// _ToDraw.
        /// </summary>
        void _Draw()
        {
            if (DesignHelper.IsDesigning())
                return;

            using (Graphics g = Graphics.FromImage(_dbbmp))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                Rectangle renderRect = this.ClientRectangle;

                renderRect.Inflate(-_XBORDER, -_YBORDER);

                Color backCol = this.BackColor;

                using (var b = new SolidBrush(backCol))
                using (var fb = new SolidBrush(Options.GetColor(EditBoxColors.SelBackground)))
                using (var hb = new SolidBrush(Options.GetColor(EditBoxColors.Highlight5)))
                {
                    // In test mode only the inner area is filled, leaving the border strips
                    // unpainted.
                    Rectangle rect = Test ? renderRect : this.ClientRectangle;

                    g.FillRectangle(b, rect);

                    if (_selectLine != -1)
                    {
                        Rectangle fillRect = rect;

                        fillRect.Y = _selectLine * this.LineHeight + _YBORDER;
                        fillRect.Height = this.LineHeight;

                        g.FillRectangle(fb, fillRect);
                    }

                    // No hover band is drawn over the selected line or while the host hides the
                    // cursor. The layout gets -1 for hover in the latter case.
                    if (_hoverLine != -1 && _hoverLine != _selectLine && !_host.HiddenCursor)
                    {
                        Rectangle fillRect = rect;

                        fillRect.Y = _hoverLine * this.LineHeight + _YBORDER;
                        fillRect.Height = this.LineHeight;

                        g.FillRectangle(hb, fillRect);
                    }
                }

                if (_uscdata != null)
                {
                    _uscdata.SelectLines(_selectLine, _host.HiddenCursor ? -1 : _hoverLine);
                    _uscdata.UniscribeTextOut(g, _XBORDER, _YBORDER, renderRect);
                }
            }

            _ToDraw = false;
        }

        #endregion

        #region Control members

        /// <summary>
        /// A full redraw also reallocates the bitmap at the current client size. Otherwise the
        /// previous image is reused as is.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (_ToDraw || _dbbmp == null) // Redraw the whole thing
            {
                if (_dbbmp != null)
                    _dbbmp.Dispose();

                _dbbmp = new Bitmap(this.ClientRectangle.Width, this.ClientRectangle.Height);

                _Draw();
            }

            e.Graphics.DrawImage(_dbbmp, 0, 0);

            if (PaintExternal != null)
                PaintExternal(this, e);
        }

        internal int LineHeight
        {
            get
            {
                return _lineHeight;
            }
        }
        internal int LineCount
        {
            get
            {
                // Based on the whole control height: 84 / 20 gives 4 lines.
                return Height / LineHeight;
            }
        }

        #endregion

        void _InitFonts()
        {
            if (_uscFonts != null)
                _uscFonts.Dispose();

            _uscFonts = new UscFonts(_gp);
        }
    }
}
