/*
 * Builds the editor core for a host control and releases it. The constructor wires the scrollbar,
 * tooltip, options, autocomplete, drag and tag helpers. Dispose(true) frees them together with the
 * layout, fonts and back buffer, while the finalizer's Dispose(false) only marks the object
 * disposed.
 */
using System;
using System.Windows.Forms;
using Bridarix.Utils;
using Bridarix.Utils.Application;

namespace Bridarix.EditBox
{
    partial class EditBoxCore
    {
        internal EditBoxCore(IEditBox super, Bridarix.Utils.Language language)
        {
            EditLanguage = language;
            _case = new Case(language);
            _super = super;
            _superC = super as Control;
            _superR = super as EditBoxR;
            _SBH = new MouseSB.SBH(_super, false);
            Type t = _super.GetType();
            // A ScrollBars property on the host, if there is one, is set to none through
            // reflection; the editor shows its own scrollbar.
            System.Reflection.PropertyInfo scrollPropInfo = t.GetProperty("ScrollBars");
            if (scrollPropInfo != null)
                scrollPropInfo.SetValue(_super, RichTextBoxScrollBars.None, null);
            MAnalyse = new Meter();
            MPaint = new Meter();
            MDraw = new Meter();
            _caret = new Caret();
            _sb = new VScrollBar();
            _sb.Dock = DockStyle.Right;
            _sb.Visible = false;
            _superC.Controls.Add(_sb);
            _sb.Scroll += new ScrollEventHandler(OnVScroll);
            _hltt = new ToolTip();
            _hltt.UseAnimation = true;
            _hltt.UseFading = true;
            // Tooltip delays in milliseconds.
            _hltt.InitialDelay = 500;
            _hltt.AutoPopDelay = 3000;
            _hltt.ReshowDelay = 300;
            _options = new EditBoxOptions();
            _options.TagText += new TagTextHandler(ebop_TagText);
            _InitializeComponent();
            _superC.PreviewKeyDown += OnPreviewKeyDown;
            _AC = new AutoComplete(this, _superC, false);
            _dndContext = new DNDHandler(this);
            _tagInsHandler = new TagInsHandler(this);
        }


        #region tag text
        internal string ebop_TagText(MemoQ.CoreStructures.InlineTag tag, MemoQ.CoreStructures.InlineTagShowState tagState, out bool special)
        {
            special = false;
            // Empty text without a TagText handler.
            if (TagText == null)
                return "";
            return TagText(tag, tagState, out special);
        }
        #endregion

        ~EditBoxCore()
        {
            Dispose(false);
        }

        internal System.Windows.Forms.Cursor DefaultCursor
        {
            get
            {
                // Highlight marking comes before tag insertion, which comes before a hidden
                // cursor; otherwise the cursor is an I-beam.
                if (HLMarkup)
                    return CustomCursors.Data.Instance.HLCursor(HLCursorIX);
                if (TagInsMode)
                    return _tagInsHandler.Cursor;
                if (HiddenCursor)
                    return CustomCursors.Data.Instance.InvisibleCursor;
                return Cursors.IBeam;
            }
        }

        internal void Dispose(bool disposing)
        {
            // Later calls do nothing.
            if (_disposed)
                return;
            if (disposing)
            {
                ACKill();
                _AC.Dispose();
                _caret.Dispose();
                _hltt.Dispose();
                if (_uscdata != null)
                    _uscdata.Dispose();
                if (_uscFonts != null)
                    _uscFonts.Dispose();
                if (_dbbmp != null)
                    _dbbmp.Dispose();
                GC.SuppressFinalize(this);
            }
            _disposed = true;
        }
    }
}
