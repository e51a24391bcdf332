/*
 * Provides caret and selection setters, content readers, the clipboard, highlight lists, layout
 * and change tracking. Public setters take effective positions, with tracked-deleted text left
 * out, and convert them before the private ones act on the layout. A change the layout reports
 * triggers a redraw. _FullHeight renders the text and decides on the scrollbar, and _RecalcLayout
 * resizes the host or notifies ItemSizeChanged, deferred while a SuspendUpdate block is open.
 * Content read out has its transient attribute flags cleared and carries this editor's id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using Bridarix.Utils;
using Bridarix.Utils.Application;
using System.Drawing;

namespace Bridarix.EditBox
{
    partial class EditBoxCore
    {
        #region alt value collector
        /// <summary>
        /// No until Alt goes down, Doing while keypad digits are collected, Ready once Alt is
        /// released; WM_CHAR uses the code only in Ready.
        /// </summary>
        private AltCollectState altCollectState;
        private uint altCode;
        private enum AltCollectState
        {
            No, Doing, Ready
        }
        #endregion

        internal bool LineEnd
        {
            get { return _lineEnd; }
        }

        #region caret and selection
        internal void SetCaret(int effPos)
        {
            // Closes autocomplete and converts the effective position.
            ACKill();
            int pos = _Effective2Tracked(effPos);
            _SetCaret(pos);
        }

        private void _SetCaret(int pos)
        {
            if (_uscdata != null)
            {
                _uscdata.OffsetToXY(pos, ref _lineEnd, out int x, out int y);
                SetCaret(pos, x, y);
            }
        }

        private void _SetCaretPos(int x, int y)
        {
            _caret.SetPos(x, y);
            // Every caret move starts a new case-toggle cycle.
            _case.StartNewToggleCycle = true;
        }

        internal Point GetCaretPos()
        {
            _caret.GetPos(out int x, out int y);
            return new Point(x, y);
        }

        internal void SetCaret(int pos, int x, int y)
        {
            // Scrolls first, so the caret is drawn at the adjusted y; a redraw follows only when
            // the layout reports a change.
            _ScrollInCaret(ref y);
            _SetCaretPos(x, y);
            if (_uscdata.SetCaret(pos))
            {
                _ToDraw = true;
                _superC.Invalidate();
            }
        }

        internal bool UpDownLeaves
        {
            get { return _upDownLeaves; }
            set { _upDownLeaves = value; }
        }

        private void _MoveSelection(int pos)
        {
            // Moves the caret end of the selection and keeps the anchor.
            if (_uscdata != null && _uscdata.MoveSelection(pos))
            {
                _ToDraw = true;
                _superC.Invalidate();
            }
        }

        private void _MoveHLMarkup(int pos, int type)
        {
            if (_uscdata != null && _uscdata.MoveHLMarkup(pos, type))
            {
                _ToDraw = true;
                _superC.Invalidate();
            }
        }

        internal void ClearSelection()
        {
            _SetSelection(_InsPos, _InsPos);
        }

        internal void SetSelection(int effStart, int effEnd)
        {
            // Throws while autocomplete shows.
            ACGuard();
            int start = _Effective2Tracked(effStart);
            int end = _Effective2Tracked(effEnd);
            _SetSelection(start, end);
        }

        private void _SetSelection(int start, int end)
        {
            if (_uscdata != null && _uscdata.SetSelection(start, end))
            {
                _ToDraw = true;
                _superC.Invalidate();
            }
        }

        internal void SelectAllText()
        {
            _SetSelection(0, _ContentSize);
        }

        internal int SegmentPos(int effPos)
        {
            ACGuard();
            int inTag;
            int pos = _Effective2Tracked(effPos);
            if (_uscdata == null)
                return 0;
            return _uscdata.SegmentPos(pos, out inTag);
        }

        internal Rectangle SelectionRectangle()
        {
            if (_uscdata == null)
                return new Rectangle();
            return _uscdata.SelectionRectangle();
        }
        #endregion

        #region content getters
        /// <summary>
        /// s and e are tracked positions, and without content only the range 0–0 is allowed. When
        /// effective is set, tracked-deleted characters are left out together with their highlight
        /// entries.
        /// </summary>
        internal EditContent _GetContentFromTo(int s, int e, bool effective)
        {
            if (_uscdata == null)
            {
                if (s != 0 || e != 0)
                    throw new ArgumentException("Getting content for non-empty range in empty edit box");
                return EditContent.EmptyContent;
            }
            StringBuilder text;
            List<Uniscribe.Attr> attrs;
            List<Uniscribe.InlineObject> tags;
            List<HLObject> hls = _HL.GetRange(s, e - s);
            if (effective)
            {
                bool[] bits = _uscdata.AttrBits(Uniscribe.Attr.Bits.deleted, s, e);
                // Removing back to front keeps earlier indexes valid: with positions 1 and 3
                // deleted, entry 3 goes first, then 1.
                for (int i = bits.Length - 1; i >= 0; i--)
                {
                    if (bits[i])
                        hls.RemoveAt(i);
                }
            }
            _uscdata.GetContentFromTo(s, e, out text, out attrs, out tags, effective);
            // Clears the spelling, grammar, selection, autopick, IME and character-class flags, so
            // the copy carries only the formatting.
            for (int i = 0; i < attrs.Count; i++)
            {
                Uniscribe.Attr at = attrs[i];
                at.autoPick = Uniscribe.Attr.interval.none;
                at.autoPickActive = false;
                at.curly1 = false;
                at.curly2 = false;
                at.fBidiStrong = false;
                at.fCJK_CL = false;
                at.fCJK_OP = false;
                at.fCJKBreak = false;
                at.fHebrewMinus = false;
                at.fPunct = false;
                at.grhl = 0;
                at.IMEAttr = 0;
                at.HLTemp = false;
                at.itemStart = false;
                at.nonEditableHighlights = 0;
                at.replaceable = false;
                at.sel = false;
                at.temporary = false;
                attrs[i] = at;
            }
            // Only editable highlights go with the content.
            List<HLObject> editableHLs = HLObject.RemoveNonEditable(hls);
            List<Uniscribe.InlineObject> tagList = null;
            if (tags != null)
                tagList = new List<Uniscribe.InlineObject>(tags);
            // The id lets _Replace recognise content coming back from this editor.
            return new EditContent(text.ToString(), attrs.ToArray(), tagList == null ? null : tagList.ToArray(), editableHLs.ToArray()) { _ebOrigin = _id };
        }

        private EditContent getContentEff()
        {
            return _GetContentFromTo(0, _ContentSize, true);
        }

        private EditContent getContentTracked()
        {
            return _GetContentFromTo(0, _ContentSize, false);
        }

        private EditContent getSelectedContentEff()
        {
            return _GetContentFromTo(_SelStart, _SelEnd, true);
        }

        private EditContent getSelectedContentTracked()
        {
            return _GetContentFromTo(_SelStart, _SelEnd, false);
        }
        #endregion

        #region clipboard
        /// <summary>
        /// Copies the effective selection as FAEdit data plus Unicode text. A failure is logged
        /// together with the window that holds the clipboard open, and a cut then deletes nothing.
        /// </summary>
        internal void CopyToClipBoard(bool cut)
        {
            ACKill();
            if (!HasSelection)
                return;
            DataObject dataObject = new DataObject();
            EditContent selected = getSelectedContentEff();
            selected.ForgetRTLIndication();
            // With an empty effective selection, an empty data object still replaces the
            // clipboard.
            if (!selected.Empty)
            {
                dataObject.SetData("FAEdit", selected);
                dataObject.SetText(selected.Text, TextDataFormat.UnicodeText);
            }
            try
            {
                Clipboard.Clear();
                // With copy false the data stays on the clipboard only while the application runs;
                // five attempts 200 ms apart are made before an exception.
                Clipboard.SetDataObject(dataObject, false, 5, 200);
            }
            catch (Exception ex)
            {
                string details = ex.ToString() + "\r\n" + User32.GetOpenClipboardWindowText();
                Bridarix.Utils.Log.WriteError("Clipboard.SetDataObject call failed\r\n" + details);
                return;
            }
            // The cut deletes only after the copy succeeded.
            if (cut)
            {
                _MarkedUREvent(Actions.CUT);
                _Replace(_SelStart, _SelEnd, "");
            }
        }

        internal bool CanPasteFromClipboard
        {
            get
            {
                DataObject dataObject = null;
                try
                {
                    dataObject = (DataObject)Clipboard.GetDataObject();
                }
                catch (Exception ex)
                {
                    string details = ex.ToString() + "\r\n" + User32.GetOpenClipboardWindowText();
                    Bridarix.Utils.Log.WriteError("Clipboard.GetDataObject call failed\r\n" + details);
                    return false;
                }
                if (dataObject == null)
                    return false;
                // FAEdit content or plain Unicode text can be pasted.
                if (!dataObject.GetDataPresent("FAEdit"))
                    return dataObject.GetDataPresent(DataFormats.UnicodeText);
                return true;
            }
        }

        internal void PasteFromClipBoard(bool purgeSpecialChars)
        {
            ACKill();
            DataObject dataObject = null;
            try
            {
                dataObject = (DataObject)Clipboard.GetDataObject();
            }
            catch (Exception ex)
            {
                string details = ex.ToString() + "\r\n" + User32.GetOpenClipboardWindowText();
                Bridarix.Utils.Log.WriteError("Clipboard.GetDataObject call failed\r\n" + details);
                return;
            }
            if (dataObject == null)
                return;
            // FAEdit content is preferred; content from another editor loses its editable
            // highlights in _Replace.
            if (dataObject.GetDataPresent("FAEdit"))
            {
                EditContent content = dataObject.GetData("FAEdit") as EditContent;
                if (content != null)
                {
                    _MarkedUREvent(Actions.PASTE);
                    _Replace(_SelStart, _SelEnd, content);
                }
                return;
            }
            if (dataObject.GetDataPresent(DataFormats.UnicodeText))
            {
                string text = purgeSpecialChars ? _PurgeSpecialChars(dataObject.GetText()) : dataObject.GetText();
                _MarkedUREvent(Actions.PASTE);
                _Replace(_SelStart, _SelEnd, text);
            }
        }
        #endregion

        #region highlights
        internal bool RemoveHL(object key)
        {
            ACKill();
            bool removed = false;
            // The key is removed from every entry, then the fields are written back into the
            // layout.
            foreach (HLObject ho in _HL)
            {
                if (ho != null && ho.Remove(key))
                    removed = true;
            }
            applyHLFields();
            return removed;
        }

        internal bool ReplaceHLGuid(Guid oldKey, Guid newKey, int newType, string newText)
        {
            ACKill();
            bool replaced = false;
            foreach (HLObject ho in _HL)
            {
                if (ho != null && ho.ReplaceGuid(oldKey, newKey, newType, newText))
                    replaced = true;
            }
            applyHLFields();
            // Dirty only when something changed.
            if (replaced)
                Dirty = true;
            return replaced;
        }

        internal void AppendHLList(HLObject[] value)
        {
            if (value == null)
                return;
            ACGuard();
            HLObject[] toMerge;
            // value is indexed like the tracked content, and deleted positions get an empty entry
            // instead of their own.
            if (!TrackChanges)
                toMerge = value;
            else
            {
                List<HLObject> list = new List<HLObject>();
                bool[] bits = _uscdata.AttrBits(Uniscribe.Attr.Bits.deleted, 0, int.MaxValue);
                int ix = 0;
                foreach (bool bit in bits)
                {
                    list.Add(!bit && ix < value.Length && value[ix] != null ? value[ix] : new HLObject());
                    ix++;
                }
                toMerge = list.ToArray();
            }
            HLObject.MergeHLLists(_HL, toMerge);
            applyHLFields();
            checkHLFields();
        }

        internal HLObject[] HLList
        {
            get
            {
                if (_uscdata == null)
                    return new List<HLObject>().ToArray();
                ACKill();
                // Without tracking the list is returned as stored; with tracking the entries of
                // deleted characters are dropped to give effective positions.
                if (!TrackChanges)
                    return _HL.ToArray();
                bool[] bits = _uscdata.AttrBits(Uniscribe.Attr.Bits.deleted, 0, int.MaxValue);
                List<HLObject> list = new List<HLObject>(_HL);
                for (int i = bits.Length - 1; i >= 0; i--)
                {
                    if (bits[i])
                        list.RemoveAt(i);
                }
                return list.ToArray();
            }
            set
            {
                if (_uscdata == null)
                    return;
                ACKill();
                // With tracking the effective list is spread over the tracked positions, and
                // deleted ones get empty entries.
                if (!TrackChanges)
                    _HL = new List<HLObject>(value);
                else
                {
                    _HL = new List<HLObject>();
                    bool[] bits = _uscdata.AttrBits(Uniscribe.Attr.Bits.deleted, 0, int.MaxValue);
                    int ix = 0;
                    foreach (bool bit in bits)
                    {
                        _HL.Add(!bit && ix < value.Length && value[ix] != null ? value[ix] : new HLObject());
                        // value has no entries for the deleted (bit 11) positions.
                        if (!bit)
                            ix++;
                    }
                }
                applyHLFields();
            }
        }

        internal HLObject[] AddHLToSelection(HLObject toAdd)
        {
            ACKill();
            // Clears the temporary highlight bits, then builds a list with toAdd over the
            // selection and null elsewhere, merges it and clears the selection.
            _uscdata.AttrBits(Uniscribe.Attr.Bits.hlTemp, null);
            HLObject[] hls = new HLObject[_ContentSize];
            for (int i = _SelStart; i < _SelEnd; i++)
                hls[i] = toAdd;
            AppendHLList(hls);
            ClearSelection();
            return HLList;
        }

        private void checkHLFields()
        {
        }

        private void applyHLFields()
        {
            // Packs each entry into a field value and writes it into the attribute bits; redraws
            // only on change.
            ulong[] fields = HLObject.ExtractFields(_HL.ToArray());
            bool changed = _uscdata.AttrFields(Uniscribe.Attr.Bits.hl, Uniscribe.Attr.Bits.hlLen, fields);
            if (changed)
            {
                _ToDraw = true;
                _superC.Invalidate();
            }
        }

        /// <summary>
        /// Each entry pairs a grammar highlight field value with tooltip strings; null entries give
        /// 0 and an empty highlight.
        /// </summary>
        internal void SetGrHL(Pair<uint, List<string>>[] value)
        {
            ACGuard();
            if (value == null)
                return;
            ulong[] fields = new ulong[value.Length];
            _grHL = new List<HLObject>(value.Length);
            while (_grHL.Count < value.Length)
                _grHL.Add(new HLObject());
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != null)
                {
                    fields[i] = value[i].First;
                    _grHL[i].AddItem((int)fields[i], value[i].Second);
                }
                else
                    fields[i] = 0;
            }
            bool changed = _uscdata.AttrFields(Uniscribe.Attr.Bits.grhl, Uniscribe.Attr.Bits.grhlWidth, fields);
            if (changed)
            {
                _ToDraw = true;
                _superC.Invalidate();
            }
        }
        #endregion

        #region meters
        internal Meter MDraw
        {
            get { return _MDraw; }
            set { _MDraw = value; }
        }

        internal Meter MPaint
        {
            get { return _MPaint; }
            set { _MPaint = value; }
        }

        internal Meter MAnalyse
        {
            get { return _MAnalyse; }
            set { _MAnalyse = value; }
        }
        #endregion

        #region layout
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal int MaxHeight
        {
            get { return _maxHeight; }
            // Renders at the current width; _FullHeight stores the value, raised to at least one
            // line's height.
            set { _FullHeight(_superC.Width, value); }
        }

        internal int LineHeight
        {
            get { return _lineHeight; }
        }

        private int _RecalcLayout(bool bNotify)
        {
            return _RecalcLayout(_superC.Width, _maxHeight, _minHeight, bNotify);
        }

        /// <summary>
        /// forceRender drops the cached height. The offset is clamped so the page does not pass the
        /// text end, and _lineEnd is set before the caret is placed.
        /// </summary>
        private void _RecalcAndSetCaret(int pos, bool forceRender)
        {
            if (forceRender)
                _fullHeight = -1;
            int full = _RecalcLayout(true);
            Rectangle rc = _superC.ClientRectangle;
            rc.Inflate(-_XBORDER, -_YBORDER);
            if (VPos + rc.Height > full)
                VPos = full - rc.Height;
            _lineEnd = true;
            _SetCaret(pos);
            _ToDraw = true;
        }

        private int _FullHeight(int width, int maxHeight)
        {
            // The cached height is reused while the content is clean and the width and maximum are
            // unchanged.
            if (!Dirty && _fullHeight != -1 && width == _width && maxHeight == _maxHeight)
                return _fullHeight;
            _width = width;
            _maxHeight = Math.Max(_SmallestHeight, maxHeight);
            if (_uscdata == null)
                return 0;
            Size bd = _superC.Size - _superC.ClientRectangle.Size;
            Rectangle rc = new Rectangle(0, 0, width - bd.Width, _maxHeight - bd.Height);
            rc.Inflate(-_XBORDER, -_YBORDER);
            _uscdata.CreateTruncBmp(_truncated);
            // The last scrollbar choice is tried first and flipped when the text then fits or
            // overflows. Example: with a page of 80, 100 pixels of text overflow without the
            // scrollbar, so it is rendered again with the scrollbar's width taken off.
            if (_scrollNeeded)
            {
                rc.Width -= _sb.Width;
                _fullHeight = _uscdata.Render(rc, VPos);
                if (_fullHeight <= rc.Height)
                {
                    rc.Width += _sb.Width;
                    _scrollNeeded = false;
                    _fullHeight = _uscdata.Render(rc, VPos);
                }
            }
            else
            {
                _fullHeight = _uscdata.Render(rc, VPos);
                if (_fullHeight > rc.Height)
                {
                    _scrollNeeded = true;
                    rc.Width -= _sb.Width;
                    _fullHeight = _uscdata.Render(rc, VPos);
                }
            }
            return _fullHeight;
        }

        internal bool ExternalItemSizeRequest { private get; set; }

        private int _RecalcLayout(int width, int maxHeight, int minHeight, bool bNotify)
        {
            Size bd = _superC.Size - _superC.ClientRectangle.Size;
            // The old height is taken before TextHeight renders again.
            int oldHeight = Math.Min(_fullHeight + 2 * _YBORDER + bd.Height, _maxHeight);
            int newHeight = TextHeight(width, _maxHeight);
            _minHeight = minHeight;
            _sb.Visible = _scrollNeeded;
            int page = _maxHeight - bd.Height - 2 * _YBORDER;
            // The highest value a ScrollBar reaches is Maximum - LargeChange + 1, here the full
            // height minus one page, which matches VPos's limit. Example: full 200 and page 80
            // allow 120.
            if (_sb.Visible && _fullHeight > page)
            {
                _sb.Minimum = 0;
                _sb.Maximum = _fullHeight - 1;
                _sb.SmallChange = _lineHeight;
                _sb.LargeChange = page;
            }
            // The text height capped at one page, plus frame and borders, raised to the minimum
            // and to one line. Example: text 48, page 80, frame 2 and YBORDER 5 give 60.
            int height = Math.Min(_fullHeight, page) + bd.Height + 2 * _YBORDER;
            height = Math.Max(height, Math.Max(_minHeight, _SmallestHeight));
            // Without a handler, or when not notifying, the host is resized directly. Otherwise
            // the handler is told when the height changed or an external request is pending.
            // Inside SuspendUpdate the call is only recorded.
            if (ItemSizeChanged == null || !bNotify)
            {
                if (_superC.Width != width || _superC.Height != height)
                {
                    _superC.Size = new Size(width, height);
                    _ToDraw = true;
                }
            }
            else if (oldHeight != newHeight || ExternalItemSizeRequest)
            {
                ExternalItemSizeRequest = false;
                if (!suspendHandler.Suspended)
                {
                    try
                    {
                        ItemSizeChanged();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Instance.ProcessException(ex);
                    }
                }
                else
                    suspendHandler.ItemSizeChangedWasBlocked = true;
            }
            int x = 0;
            int y = 0;
            if (_uscdata != null)
            {
                _uscdata.OffsetToXY(_InsPos, ref _lineEnd, out x, out y);
                _superC.Invalidate();
            }
            // The caret is placed again after every layout, at 0,0 without content.
            _SetCaretPos(x, y);
            return _fullHeight;
        }

        private void _InitFonts()
        {
            // The old fonts are disposed before new ones are made from the provider.
            if (_uscFonts != null)
                _uscFonts.Dispose();
            _uscFonts = new Uniscribe.UscFonts(_gp);
        }

        internal bool Truncated
        {
            get { return _truncated; }
            set
            {
                bool changed = value != _truncated;
                _truncated = value;
                // A change forces a fresh render with notification.
                if (changed)
                {
                    _fullHeight = -1;
                    _RecalcLayout(true);
                }
            }
        }
        #endregion

        #region tracking changes
        internal bool TrackChanges
        {
            get { return _trackChanges; }
            set
            {
                // Highlights of tracked-deleted characters go with them when changes are accepted.
                if (_uscdata != null && _trackChanges && !value)
                    _HL = new List<HLObject>(HLList);
                // Turning tracking off accepts all tracked changes, scrolls to the top and sends
                // the text for spelling and grammar again; turning it on changes nothing else
                // here.
                _trackChanges = value;
                if (_uscdata != null && !_trackChanges)
                {
                    _uscdata.AcceptAllTrackedChanges();
                    VPos = 0;
                    _ToDraw = true;
                    _superC.Invalidate();
                    _uscdata.CollectAllForSpelling(!_includesSpellingFlags);
                    _uscdata.SendForSpelling();
                    SendForGrammar(_includesSpellingFlags);
                }
            }
        }

        /// <summary>
        /// null switches tracking off. Otherwise pending changes are accepted and tracked content
        /// is built from the base and the current effective text. That content is loaded with the
        /// current layout's direction, and tracking is switched on.
        /// </summary>
        internal void SetTrackingBase(EditContent content, bool adjustToWords)
        {
            if (content == null)
            {
                if (TrackChanges)
                    TrackChanges = false;
            }
            else
            {
                ACKill();
                if (_uscdata != null && TrackChanges)
                {
                    _HL = new List<HLObject>(HLList);
                    _uscdata.AcceptAllTrackedChanges();
                }
                EditContent tracked = EditContent.CreateTracked(content, getContentEff(), adjustToWords);
                SetContent(tracked, RTL);
                TrackChanges = true;
            }
        }
        #endregion

        #region update suspension
        /// <summary>
        /// Shared flags: whether updates are held back and whether an ItemSizeChanged call waited.
        /// </summary>
        private class SuspendUpdateHandler
        {
            internal SuspendUpdateHandler()
            {
                Suspended = false;
                ItemSizeChangedWasBlocked = false;
            }

            internal bool Suspended { get; set; }

            internal bool ItemSizeChangedWasBlocked { get; set; }
        }

        /// <summary>
        /// Used in a using block. While it is open, _RecalcLayout records size notifications and
        /// _Replace skips repaints; Dispose raises ItemSizeChanged once if needed and repaints.
        /// Suspension is a single flag, so the end of any block ends it.
        /// </summary>
        private class SuspendUpdate : IDisposable
        {
            private EditBoxCore host;

            internal SuspendUpdate(EditBoxCore host)
            {
                this.host = host;
                host.suspendHandler.Suspended = true;
                host.suspendHandler.ItemSizeChangedWasBlocked = false;
            }

            public void Dispose()
            {
                if (host.suspendHandler.ItemSizeChangedWasBlocked)
                {
                    try
                    {
                        // The flag is only set where a handler existed.
                        host.ItemSizeChanged();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Instance.ProcessException(ex);
                    }
                    host.suspendHandler.ItemSizeChangedWasBlocked = false;
                }
                host._superC.Update();
                host.suspendHandler.Suspended = false;
            }
        }
        #endregion
    }
}
