/*
 * Turns window messages into editor actions and raises the editor's notifications. WndProc reports
 * background erasing as done and offers each message to _HandleIMEMessages, then to
 * _HandleWndProcOwn. It returns false for anything neither consumes, so the host processes it. A
 * key down passes through autocomplete, the KeyPressed event, grid navigation, caret movement,
 * Ctrl+digit shortcuts, test keys and the chord tables before Backspace, Delete and Ctrl+A are
 * handled; printable characters arrive through OnKeyPress and InsertChar. Edits go through
 * _Replace, and _RaiseUndoRedoChanged reads the labels and marks set here by _MarkedUREvent and
 * the accumulation flags when the layout reports each edit. Geometry helpers, SetContent,
 * back-buffer painting and mouse handling complete the file.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Bridarix.Utils;
using System.Drawing;
using Bridarix.Utils.Application;
using MemoQ.CoreStructures;

namespace Bridarix.EditBox
{
    partial class EditBoxCore
    {
        #region delegate properties
        /// <summary>
        /// Raised by _RecalcLayout when the needed height changes; inside a SuspendUpdate block it
        /// is deferred to the block's end.
        /// </summary>
        internal event ItemSizeChangedHandler ItemSizeChanged;
        /// <summary>
        /// Up and Down raise these events when the step would leave the text. Shift+Up or
        /// Shift+Down raises them at once while UpDownLeaves is set. Both receive the remembered
        /// column _lastX.
        /// </summary>
        internal event CaretRunOutAtTopHandler CaretRunOutAtTop;
        internal event CaretRunOutAtBottomHandler CaretRunOutAtBottom;
        /// <summary>
        /// Raised from OnPreviewKeyDown for Tab without Ctrl, except while autocomplete shows and
        /// Tab is one of its confirm keys.
        /// </summary>
        internal event TabPressedHandler TabPressed;
        internal event PaintEventHandler Paint;
        /// <summary>
        /// Receives 1 to 9 for Ctrl+digit and 10 for Ctrl+0, plus ten more with Shift.
        /// </summary>
        internal event InsertionShortcutPressedHandler InsertionShortcut;
        /// <summary>
        /// Called twice per key: first with true to ask whether the grid takes the key, then, after
        /// autocomplete is closed, with false to act on it.
        /// </summary>
        internal event GridNavigationKeyHandler GridNavigationKey;
        internal event KeyPressedHandler KeyPressed;
        internal event KeySoundHandler KeySound;

        internal event MouseDoubleClickHandler MouseDoubleClick;
        internal event MouseClickHandler MouseClick;
        internal event SignalHighlightDoubleClickHandler SignalHighlightDoubleClick;

        internal event TagTextHandler TagText;
        internal event GetInsertTagsHandler GetInsertTags;
        internal QueryAutoPickHandlerDelegate QueryAutoPickHandler { get; set; }

        /// <summary>
        /// Both are called with true before the editor's own drag handling and with false after it.
        /// </summary>
        internal event MouseSB.DragDropHandler DragDropH;
        internal event MouseSB.DragOverHandler DragOverH;
        #endregion
        public Bridarix.Utils.Language EditLanguage { get; private set; }
        internal MouseSB.SBH SBH { get { return _SBH; } }

        internal global::EditBox.IAutoCorrectEnvironment AutoCorrectEnvironment
        {
            get { return _autoCorrectEnvironment; }
            set { _autoCorrectEnvironment = value; }
        }
        internal Guid ID
        {
            get { return _id; }
            set { _id = value; }
        }
        /// <summary>
        /// Content read out of this editor is stamped with this id; _Replace strips the editable
        /// highlights of inserted content that carries another id before merging in those of the
        /// replaced range.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        /// <summary>
        /// A new id makes content copied earlier count as foreign, so it loses its own editable
        /// highlights when pasted back.
        /// </summary>
        internal void Recycle()
        {
            _id = Guid.NewGuid();
        }
        #region IME

        void _SetCandidateWindowPos(IntPtr hIMC, int x, int y)
        {
            // Only candidate list 0 is positioned, at a client point, and the exclusion area is
            // left empty.
            IME.CANDIDATEFORM cdf = new IME.CANDIDATEFORM();
            cdf.dwIndex = 0;
            cdf.dwStyle = IME.CFStyle.CFS_CANDIDATEPOS;
            cdf.ptCurrentPos = new POINT(x, y);
            cdf.rcArea = new RECT(0, 0, 0, 0);

            IME.ImmSetCandidateWindow(hIMC, ref cdf);
            IME.DbgPrint("ImmSetCandidateWindowPos: ({0},{1})", cdf.ptCurrentPos.x, cdf.ptCurrentPos.y);
        }
        void _SetIMEPos(IntPtr hIMC, int x, int y)
        {
            // The composition window is placed at the point and limited to the client rectangle
            // shrunk by the borders, less the scrollbar's width when it shows.
            IME.COMPOSITIONFORM cof = new IME.COMPOSITIONFORM();
            cof.dwStyle = IME.CFStyle.CFS_RECT | IME.CFStyle.CFS_POINT;
            cof.ptCurrentPos = new POINT(x, y);
            RECT rc = new RECT(_superC.ClientRectangle);
            Gdi32.InflateRect(ref rc, -_XBORDER, -_YBORDER);
            rc.Right = rc.Right - (_sb.Visible ? _sb.ClientRectangle.Width : 0);
            cof.rcArea = rc;
            IME.ImmSetCompositionWindow(hIMC, ref cof);
            IME.DbgPrint("ImmSetCompositionWindow: ({0},{1})", cof.ptCurrentPos.x, cof.ptCurrentPos.y);
        }
        /// <summary>
        /// Gives the IME the default CJK font: the font is turned into a GDI handle, its LOGFONT
        /// read and the handle deleted, since ToHfont leaves deleting it to the caller.
        /// </summary>
        void _SetIMEFont(IntPtr hIMC)
        {
            LOGFONT lf;
            lf = new LOGFONT();
            IntPtr hf = _uscFonts[Uniscribe.Attr.DefaultCJK.fontKey].font.ToHfont();
            Gdi32.GetLogFont(hf, out lf);
            Gdi32.DeleteObject(hf);

            IME.DbgPrint("{0} SetIMEFont: face:{1}, height{2}", ID, lf.lfFaceName, lf.lfHeight);
            IME.DbgPrint(CallStack.Trace);
            IME.ImmSetCompositionFont(hIMC, ref lf);
        }
        /// <summary>
        /// Builds attributes for a composition string from the current typing attributes, storing
        /// each IME attribute byte plus one; positions past the byte array get 0, so a zero byte
        /// still differs from no byte. Example: bytes {0, 1} for three characters give 1, 2 and 0.
        /// </summary>
        Uniscribe.Attr[] ConvertIMEAttributes(byte[] IMEAttrs, int length)
        {
            Uniscribe.Attr[] ret = _ActualAttrArray(length);
            for (int i = 0; i < ret.Length; i++)
            {
                if (i < IMEAttrs.Length)
                    ret[i].IMEAttr = (uint)IMEAttrs[i] + 1;
                else
                    ret[i].IMEAttr = 0;
            }
            return ret;
        }
        /// <summary>
        /// Returns true when the message is consumed here and must not go on to the host. The input
        /// context is fetched for each message and released before returning.
        /// </summary>
        bool _HandleIMEMessages(ref Message m)
        {
            // Messages arriving while this method's own replacements run are not handled here.
            if (_inIME) return false;

            IntPtr hIMC = IME.ImmGetContext(_superC.Handle);
            bool consume = true;
            // Without an input context there is nothing to do and the message goes on.
            if (hIMC == (IntPtr)0) return false;

            int IMECaretPos = 0;
            int caretCompAttrBegin = 0;
            // Three-letter language code of the current keyboard layout; only "kor" is checked
            // below.
            string LangName = System.Windows.Forms.InputLanguage.CurrentInputLanguage.Culture.ThreeLetterISOLanguageName;

            switch ((IME.Messages)m.Msg)
            {
                // A keyboard layout change re-associates and opens the context, clears the shared
                // closed flag and sets the font, and the message still goes on.
                case (IME.Messages)WM.WM_INPUTLANGCHANGE:
                    IME.ImmAssociateContext(_superC.Handle, hIMC);
                    IME.DbgPrint("Context ASC Handle={0:8X}  Context={1:8X}", _superC.Handle, hIMC);
                    IME.DbgPrint("Assoc WM_INPUTLANGCHANGE: {0} {1:8X}", ID, hIMC);
                    IME.ImmSetOpenStatus(hIMC, 1);
                    IME.ClosedForEditBox = false;
                    IME.DbgPrint("Context OPN Handle={0:8X}  Context={1:8X}", _superC.Handle, hIMC);

                    _SetIMEFont(hIMC);
                    consume = false;
                    break;
                case IME.Messages.WM_IME_SETCONTEXT:
                    IME.DbgPrint("text: {0}  -  WM_IME_SETCONTEXT w:{1} l:{2:X}",
                        this.getContentEff().Text.Substring(0, Math.Min(10, this.getContentEff().Text.Length))
                        , m.WParam.ToInt64(), (IME.SetContext)m.LParam.ToInt64());
                    IME.DbgPrint("WM_IME_SETCONTEXT: {0} {1:8X} wParam:{2:X} lParam:{3:X}", ID, hIMC, m.WParam.ToInt64(), m.LParam.ToInt64());
                    // wParam 1 activates. On deactivation an open IME is closed and
                    // ClosedForEditBox is set false; an IME that is already closed sets the flag
                    // true. Activation reopens the IME only when the flag is false, so the open
                    // state seen at deactivation comes back.
                    if (m.WParam == (IntPtr)1)
                    {
                        IME.ImmAssociateContext(_superC.Handle, hIMC);
                        IME.DbgPrint("Context ASC Handle={0:8X}  Context={1:8X}", _superC.Handle, hIMC);
                        IME.DbgPrint("Assoc WM_IME_SETCONTEXT: {0} {1:8X}", ID, hIMC);
                        if (!IME.ClosedForEditBox)
                        {
                            IME.ImmSetOpenStatus(hIMC, 1);
                            IME.DbgPrint("Context OPN Handle={0:8X}  Context={1:8X}", _superC.Handle, hIMC);

                        }
                        else {
                            IME.DbgPrint("Context OPN Handle={0:8X}  already closed", _superC.Handle, hIMC);

                        }
                        _SetIMEFont(hIMC);

                        // For Korean input only the full-shape bit of the conversion mode is
                        // cleared; the other mode bits and the sentence mode are written back
                        // unchanged.
                        if (LangName == "kor")
                        {
                            IME.ConversionMode m_impnConversion;
                            uint m_impnSentence;
                            IME.ImmGetConversionStatus(hIMC, out m_impnConversion, out m_impnSentence);
                            IME.ImmSetConversionStatus(hIMC, m_impnConversion & ~IME.ConversionMode.IME_CMODE_FULLSHAPE, m_impnSentence);
                        }

                        // lParam is replaced by a fixed value before the message goes on to the
                        // host, and the EditBoxR host's shadow is prepared with the current line
                        // height.
                        m.LParam = (IntPtr)(0xf);
                        _superR.InitShadow(_lineHeight);
                    }
                    else if (IME.ImmGetOpenStatus(hIMC) != (IntPtr)0)
                    {
                        IME.ClosedForEditBox = false;
                        IME.ImmSetOpenStatus(hIMC, 0);
                        IME.DbgPrint("Context CLS Handle={0:8X}  Context={1:8X}", _superC.Handle, hIMC);

                    }
                    else {
                        IME.ClosedForEditBox = true;
                        IME.DbgPrint("Context CLS Handle={0:8X}  already closed", _superC.Handle, hIMC);

                    }
                    consume = false;
                    break;
                case IME.Messages.WM_IME_STARTCOMPOSITION:
                    // A composition starts over the current selection, so the selection bounds
                    // become the IME range; the shadow caret and both IME windows go to the
                    // caret's point.
                    _inComposition = true;
                    IME.DbgPrint("WM_IME_STARTCOMPOSITION _inComposition set to {0}", _inComposition);
                    _IMEStart = _SelStart;
                    _IMEEnd = _SelEnd;
                    IME.DbgPrint("_IMEStart 1 = {0}({2});  _IMEEnd = {1}({3})", _IMEStart, _IMEEnd, _SelStart, _SelEnd);

                    _uscdata.OffsetToXY(_SelStart, ref _lineEnd, out int CandidateXCoord, out int CandidateYCoord);                                      
                    int cand = _superR.SetShadowCaretPos(CandidateXCoord, CandidateYCoord);
                    IME.DbgPrint("Shadow caret pos: ({0}, {1})   char idx: {2} ", CandidateXCoord, CandidateYCoord, cand);
                    
                    _SetCandidateWindowPos(hIMC, CandidateXCoord, CandidateYCoord);
                    _SetIMEPos(hIMC, CandidateXCoord, CandidateYCoord);
                    break;
                case IME.Messages.WM_IME_ENDCOMPOSITION:
                    // _IMEStart and _IMEEnd are kept here; the composition messages maintain them.
                    _inComposition = false;

                    IME.DbgPrint("WM_IME_ENDCOMPOSITION _inComposition set to {0}", _inComposition);

                    IME.DbgPrint("_IMEStart 1 = {0}({2});  _IMEEnd = {1}({3})", _IMEStart, _IMEEnd, _SelStart, _SelEnd);

                    _caret.Show();
                    Win32Caret.ShowCaret(_superC.Handle);
                    break;
                case IME.Messages.WM_IME_NOTIFY:
                    consume = false;
                    break;
                // lParam flags tell which parts are present. They are handled in the order cursor
                // position, attributes, result string and composition string. An lParam of 0 is
                // handled last and means a cancelled composition.
                case IME.Messages.WM_IME_COMPOSITION:
                    IME.DbgPrint("WM_IME_COMPOSITION w:{0:X} l:{1}", m.WParam, ((IME.Composition)m.LParam.ToInt32()).ToString());
                    IME.DbgPrint("MODE: {0}", _superC.ImeMode.ToString());
                    // A composition message without a preceding start message takes the selection
                    // as its range.
                    if (_IMEStart == -1 || _IMEEnd == -1)
                    {
                        _IMEStart = _SelStart;
                        _IMEEnd = _SelEnd;
                        IME.DbgPrint("_IMEStart 2 = {0};  _IMEEnd = {1}", _IMEStart, _IMEEnd);
                    }
                    // The range is clamped to the content and collapsed at the end when the text
                    // has become shorter than the recorded start.
                    if (_IMEStart > _ContentSize)
                    {
                        _IMEStart = _ContentSize;
                        _IMEEnd = _IMEStart;
                        IME.DbgPrint("_IMEStart 3 = {0};  _IMEEnd = {1}", _IMEStart, _IMEEnd);
                    }                

                    if (IME.HasCompositionValue(m.LParam, IME.Composition.GCS_CURSORPOS))
                    {
                        // Caret position inside the composition string, used below to place the
                        // editor's caret.
                        IMECaretPos = IME.ImmGetCompositionString(hIMC, IME.Composition.GCS_CURSORPOS, "", 0);
                        IME.DbgPrint("IMECaretPos: {0}", IMECaretPos);
                    }
                    if (IME.HasCompositionValue(m.LParam, IME.Composition.GCS_COMPATTR))
                    {
                        // caretCompAttrBegin becomes the index of the first target-converted
                        // character, or 0 when there is none; the candidate window is placed
                        // there.
                        byte[] compAttr = IME.CompositionBytes(hIMC, IME.Composition.GCS_COMPATTR);
                        StringBuilder b = new StringBuilder(compAttr.Length);
                        caretCompAttrBegin = 0;
                        for (int idx = 0; idx < compAttr.Length; idx++)
                        {
                            byte attr = compAttr[idx];
                            if (attr == (byte)IME_CompStringAttribute.ATTR_TARGET_CONVERTED)
                            {
                                caretCompAttrBegin = idx;
                                break;
                            }
                        }
                        IME.DbgPrint("CompAttributes: {0}", b.ToString());
                    }
                    if (IME.HasCompositionValue(m.LParam, IME.Composition.GCS_RESULTSTR))
                    {
                        // The finished text replaces the IME range; _IMEResWritten makes the next
                        // composition start a new undo item.
                        string s = IME.CompositionString(hIMC, IME.Composition.GCS_RESULTSTR);

                        IME.DbgPrint("Context RES Handle={0:8X}  Context={1:8X}", _superC.Handle, hIMC);

                        _actualURDisplayText = _GetActionText(Actions.IME);
                        _actualURDisplayText = string.Format(_actualURDisplayText, s);
                        _IMEResWritten = true;
                        // A result arriving outside a composition with a collapsed range is
                        // written at the current selection instead.
                        if (!_inComposition && _IMEStart == _IMEEnd)
                        {
                            _IMEStart = _SelStart;
                            _IMEEnd = _SelEnd;
                            IME.DbgPrint("_IMEStart 4 = {0};  _IMEEnd = {1}", _IMEStart, _IMEEnd);

                        }

                        _inIME = true;
                        _Replace(_IMEStart, _IMEEnd, s);
                        _inIME = false;

                        IME.DbgPrint(_inComposition ? "IME: in composition" : "IME: outside composition");
                        IME.DbgPrint("{0} ResReplace: [{1}] {2}-{3}", ID, s, _IMEStart, _IMEEnd);

                        // The range collapses just after the inserted text, clamped to the
                        // content. Example: range 4–4 and result "ab" leave both ends at 6.
                        _IMEStart += s.Length;
                        if (_IMEStart > _ContentSize) _IMEStart = _ContentSize;
                        _IMEEnd = _IMEStart;
                        IME.DbgPrint("_IMEStart 5 = {0};  _IMEEnd = {1}", _IMEStart, _IMEEnd);

                        // The caret follows the result, and the composition window follows the
                        // caret.
                        _uscdata.SetCaret(_IMEStart);
                        _uscdata.OffsetToXY(_IMEStart, ref _lineEnd, out CandidateXCoord, out CandidateYCoord);

                        _SetIMEPos(hIMC, CandidateXCoord, CandidateYCoord);
                    }
                    if (IME.HasCompositionValue(m.LParam, IME.Composition.GCS_COMPSTR))
                    {
                        // The text being composed replaces the IME range with its IME attributes,
                        // and the range is reset to cover exactly that text.
                        string s = IME.CompositionString(hIMC, IME.Composition.GCS_COMPSTR);
                        IME.DbgPrint("Context CMP Handle={0:8X}  Context={1:8X}", _superC.Handle, hIMC);
                        Uniscribe.Attr[] attrs = ConvertIMEAttributes(IME.CompositionBytes(hIMC, IME.Composition.GCS_COMPATTR), s.Length);

                        // A preceding typing, deletion or result run is closed, so the composition
                        // becomes its own undo item.
                        if (_delAccumulated || _keyAccumulated || _IMEResWritten)
                        {
                            _accumulated = new StringBuilder();
                            _delAccumulated = false;
                            _keyAccumulated = false;
                            _IMEResWritten = false;
                            _actualURMark = true;
                        }
                        _IMEComposed = true;

                        _actualURDisplayText = _GetActionText(Actions.IME);
                        _actualURDisplayText = string.Format(_actualURDisplayText, s);


                        _inIME = true;
                        // The end is the offset _Replace returns and the start lies the string's
                        // length before it, floored at zero. Example: a returned 8 with "kan"
                        // gives 5–8.
                        _IMEEnd = _Replace(_IMEStart, _IMEEnd, new EditContent(s, attrs, null, null));
                        _IMEStart = _IMEEnd - s.Length;
                        if (_IMEStart < 0) _IMEStart = 0; 
                        _inIME = false;

                        IME.DbgPrint("_IMEStart = {0};  _IMEEnd = {1}", _IMEStart, _IMEEnd);

                        // The IME cursor is clamped to the composition length and taken relative
                        // to the range start.
                        if (IMECaretPos > s.Length) IMECaretPos = s.Length;
                        _SetCaret(_IMEStart + IMECaretPos);


                        _uscdata.OffsetToXY(_IMEStart + caretCompAttrBegin, ref _lineEnd, out CandidateXCoord, out CandidateYCoord);

                        _SetCandidateWindowPos(hIMC, CandidateXCoord, CandidateYCoord);

                        IME.DbgPrint(_inComposition ? "IME: in composition" : "IME: outside composition");
                        IME.DbgPrint("{0} CmpReplace: [{1}] {2}-{3}", ID, s, _IMEStart, _IMEEnd);
                    }
                    // The composition text is removed under an IME label shown with "-", and the
                    // range collapses at its start.
                    if ((int)m.LParam == 0)
                    {
                        if (_delAccumulated || _keyAccumulated || _IMEResWritten)
                        {
                            _accumulated = new StringBuilder();
                            _delAccumulated = false;
                            _keyAccumulated = false;
                            _IMEResWritten = false;
                            _actualURMark = true;
                        }

                        _actualURDisplayText = _GetActionText(Actions.IME);
                        _actualURDisplayText = string.Format(_actualURDisplayText, "-");


                        _inIME = true;
                        _Replace(_IMEStart, _IMEEnd, "");
                        _inIME = false;

                        IME.DbgPrint(_inComposition ? "IME: in composition" : "IME: outside composition");
                        IME.DbgPrint("{0} ComCanceled: {1}-{2}", ID, _IMEStart, _IMEEnd);

                        _IMEEnd = _IMEStart;
                        if (_IMEEnd > _ContentSize) _IMEEnd = _ContentSize;
                    }
                    consume = true;
                    break;
                // The remaining IME messages are only logged; all are consumed except
                // WM_IME_KEYDOWN outside a composition.
                case IME.Messages.WM_IME_COMPOSITIONFULL:
                    IME.DbgPrint("WM_IME_COMPOSITIONFULL");
                    break;
                case IME.Messages.WM_IME_CONTROL:
                    IME.DbgPrint("WM_IME_CONTROL w:{0} l:{1:X}", ((IME.Control)m.WParam.ToInt32()).ToString(), m.LParam);
                    break;
                case IME.Messages.WM_IME_SELECT:
                    IME.DbgPrint("WM_IME_SELECT w:{0:X} l:{1:X}", m.WParam.ToInt64(), m.LParam.ToInt64());
                    break;
                case IME.Messages.WM_IME_REQUEST:
                    IME.DbgPrint("WM_IME_REQUEST w:{0} l:{1:X}", ((IME.Request)m.WParam.ToInt32()).ToString(), m.LParam);
                    break;
                case IME.Messages.WM_IME_CHAR:
                    IME.DbgPrint("WM_IME_CHAR w:{0} l:{1:X}", ((IME.Request)m.WParam.ToInt32()).ToString(), m.LParam);
                    break;
                case IME.Messages.WM_IME_KEYDOWN:
                    IME.DbgPrint("WM_IME_KEYDOWN w:{0} l:{1:X}", ((IME.Request)m.WParam.ToInt32()).ToString(), m.LParam);
                    if (!_inComposition)
                        consume = false;
                    break;
                case IME.Messages.WM_IME_KEYUP:
                    IME.DbgPrint("WM_IME_KEYUP w:{0} l:{1:X}", ((IME.Request)m.WParam.ToInt32()).ToString(), m.LParam);
                    break;
                default:
                    consume = false;
                    break;
            }
            // Every path that obtained the context reaches this release.
            IME.ImmReleaseContext(_superC.Handle, hIMC);
            return consume;
        }
        #endregion

        #region winforms support: WndProc and OnXXX
        /// <summary>
        /// Handles focus, keyboard, mouse, clipboard and rich-edit query messages; true means
        /// handled, false lets the host's default processing run. The pointers carried in wParam
        /// and lParam need the unsafe context.
        /// </summary>
        unsafe bool _HandleWndProcOwn(ref Message m)
        {
            switch ((WM)m.Msg)
            {
                #region focus
                case WM.WM_SETCURSOR:
                    // DefaultCursor picks between the highlight, tag insertion, hidden and I-beam
                    // cursors.
                    User32.SetCursor(DefaultCursor.Handle);
                    return true;
                case WM.WM_SETFOCUS:
                    OnGotFocus(EventArgs.Empty);
                    return true;
                case WM.WM_KILLFOCUS:
                    OnLostFocus(EventArgs.Empty);
                    return true;
                #endregion

                #region editing
                case WM.WM_KEYDOWN:
                    // The key code from wParam is combined with the current modifier state, which
                    // the message does not carry.
                    OnKeyDown(new KeyEventArgs((Keys)m.WParam.ToInt32() | Control.ModifierKeys));
                    return true;
                case WM.WM_KEYUP:
                    // Releasing Ctrl after pressing it alone toggles autopick. If autopick is
                    // showing, it is only closed. Otherwise autocomplete is closed and autopick
                    // mode is entered. The first such release after a drag and drop is skipped.
                    if (controlPressed)
                    {
                        var kea = new KeyEventArgs((Keys)m.WParam.ToInt32() | Control.ModifierKeys);
                        controlPressed = false;
                        if (kea.KeyCode == Keys.ControlKey && !dragdropJustFinished)
                        {
                            bool autoPick = _AC.Active && _AC.AutoPickMode;
                            ACKill();
                            if (!autoPick)
                                _AC.EnterAutoPickmode();
                            return true;
                        }
                        dragdropJustFinished = false;
                    }
                    // Releasing Alt after keypad digits marks the collected code ready for the
                    // coming WM_CHAR.
                    if (m.WParam.ToInt32() == (int)Keys.Menu && altCollectState == AltCollectState.Doing)
                    {
                        altCollectState = AltCollectState.Ready;
                        _eatKey = false;
                    }
                    return true;
                case WM.WM_CHAR:
                    char c;
                    // A collected Alt code above 255 replaces the character in the message and
                    // ends collection. Example: Alt with keypad 9, 4, 7, 2 inserts (char)9472;
                    // codes up to 255 leave the message's character as it is.
                    if (altCode > 255 && altCollectState == AltCollectState.Ready)
                    {
                        c = (char)altCode;
                        altCollectState = AltCollectState.No;
                        altCode = 0;
                    }
                    else
                    {
                        c = (char)m.WParam.ToInt64();
                    }
                    OnKeyPress(new KeyPressEventArgs(c));
                    return true;
                case WM.WM_DEADCHAR:
                    return false;

                case WM.WM_SYSKEYDOWN:
                    // Alt down starts collecting at 0. While collecting, each key from 0x60 to
                    // 0x69 appends the digit n - 0x60, and any other key stops it. Example: 2, 3,
                    // 4 build 2, 23, 234. Returning false lets the host see the key too.
                    uint n = (uint)m.WParam.ToInt32();
                    if (n == (int)Keys.Menu)
                    {
                        altCollectState = AltCollectState.Doing;
                        altCode = 0;
                    }
                    else if (altCollectState == AltCollectState.Doing && n >= 0x60 && n <= 0x69)
                    {
                        altCode = altCode * 10 + (n - 0x60);
                    }
                    else
                    {
                        altCollectState = AltCollectState.No;
                    }
                    return false;
                case WM.WM_SYSKEYUP:
                    return false;
                case WM.WM_SYSCHAR:
                    return false;
                case WM.WM_SYSDEADCHAR:
                    return false;
                case WM.WM_UNICHAR:
                    return false;
                #endregion

                #region mouse
                // The low 16 bits of lParam are x and the high 16 bits y; the short casts make
                // positions left of or above the client negative.
                case WM.WM_MOUSEMOVE: SBH.OnMouseMove(_super, new MouseEventArgs(Control.MouseButtons, 0, (short)(m.LParam.ToInt32() & 0xffff), (short)((m.LParam.ToInt32() >> 16) & 0xffff), 0)); return true;

                // Button downs, moves, ups and leaving go to the SBH helper rather than to
                // MouseDown directly.
                case WM.WM_LBUTTONDOWN: SBH.OnMouseDown(_super, new MouseEventArgs(MouseButtons.Left, 1, (short)(m.LParam.ToInt32() & 0xffff), (short)((m.LParam.ToInt32() >> 16) & 0xffff), 0)); return true;
                case WM.WM_MBUTTONDOWN: SBH.OnMouseDown(_super, new MouseEventArgs(MouseButtons.Middle, 1, (short)(m.LParam.ToInt32() & 0xffff), (short)((m.LParam.ToInt32() >> 16) & 0xffff), 0)); return true;
                case WM.WM_RBUTTONDOWN: SBH.OnMouseDown(_super, new MouseEventArgs(MouseButtons.Right, 1, (short)(m.LParam.ToInt32() & 0xffff), (short)((m.LParam.ToInt32() >> 16) & 0xffff), 0)); return true;

                // Double clicks bypass the helper and go straight to OnMouseDoubleClick.
                case WM.WM_LBUTTONDBLCLK: OnMouseDoubleClick(new MouseEventArgs(MouseButtons.Left, 2, (short)(m.LParam.ToInt32() & 0xffff), (short)((m.LParam.ToInt32() >> 16) & 0xffff), 0)); return true;
                case WM.WM_RBUTTONDBLCLK: OnMouseDoubleClick(new MouseEventArgs(MouseButtons.Right, 2, (short)(m.LParam.ToInt32() & 0xffff), (short)((m.LParam.ToInt32() >> 16) & 0xffff), 0)); return true;

                case WM.WM_LBUTTONUP: 
                    // A left button up goes to the helper first and then raises MouseClick.
                    SBH.OnMouseUp(_super, new MouseEventArgs(MouseButtons.Left, 1, (short)(m.LParam.ToInt32() & 0xffff), (short)((m.LParam.ToInt32() >> 16) & 0xffff), 0));
                    OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, (short)(m.LParam.ToInt32() & 0xffff), (short)((m.LParam.ToInt32() >> 16) & 0xffff), 0));
                    return true;
                case WM.WM_MBUTTONUP: SBH.OnMouseUp(_super, new MouseEventArgs(MouseButtons.Middle, 1, (short)(m.LParam.ToInt32() & 0xffff), (short)((m.LParam.ToInt32() >> 16) & 0xffff), 0)); return true;
                case WM.WM_RBUTTONUP: SBH.OnMouseUp(_super, new MouseEventArgs(MouseButtons.Right, 1, (short)(m.LParam.ToInt32() & 0xffff), (short)((m.LParam.ToInt32() >> 16) & 0xffff), 0)); return true;

                case WM.WM_MOUSELEAVE: SBH.OnMouseLeave(_super, new EventArgs()); return true;

                // Wheel messages are left to the host; HandleWheel does the scrolling.
                case WM.WM_MOUSEWHEEL:
                    return false;
                #endregion

                #region clipboard
                case WM.WM_COPY:
                    CopyToClipBoard(false);
                    return true;
                case WM.WM_CUT:
                    CopyToClipBoard(true);
                    return true;
                case WM.WM_PASTE:
                    // Outside test mode, tabs and line breaks in pasted plain text become spaces.
                    PasteFromClipBoard(!Test);
                    return true;
                #endregion

                #region edit controls conformance
                case WM.EM_EXGETSEL:
                    // While autocomplete shows, this and the following rich-edit queries return
                    // false and are left to the host. Positions exchanged with callers are
                    // effective, with tracked-deleted text left out, and are converted here.
                    if (ACActive)
                        return false;
                    CHARRANGE* chrgeG = (CHARRANGE*)m.LParam.ToPointer();
                    chrgeG->cpMin = SelStart;
                    // A selection from 0 to the end is reported with cpMax -1.
                    chrgeG->cpMax = (SelStart == 0) && (SelEnd == GetContentSize()) ? -1 : SelEnd;
                    return true;
                case WM.EM_EXSETSEL:
                    if (ACActive)
                        return false;
                    // While _sendToShadowRichText is set the request is left to the host; with the
                    // caret off it is consumed without effect.
                    if (_sendToShadowRichText)
                        return false;
                    if (_caret.On)
                    {
                        CHARRANGE* chrgeS = (CHARRANGE*)m.LParam.ToPointer();
                        int selStart = _Effective2Tracked(chrgeS->cpMin);
                        // cpMax -1 selects to the end of the content.
                        int selEnd = chrgeS->cpMax == -1 ? _ContentSize : _Effective2Tracked(chrgeS->cpMax);
                        _SetSelection(selStart, selEnd);
                        // A range puts the caret at its end; a collapsed range uses _SetCaret,
                        // which also scrolls the caret into view.
                        if (selStart != selEnd)
                        {
                            if (_uscdata != null)
                            {
                                _uscdata.OffsetToXY(selEnd, ref _lineEnd, out int x, out int y);
                                _SetCaretPos(x, y);
                            }
                        }
                        else
                        {
                            _SetCaret(selEnd);
                        }
                    }
                    return true;
                case WM.EM_GETTEXTRANGE:
                    if (ACActive)
                        return false;
                    TEXTRANGE* trge = (TEXTRANGE*)m.LParam.ToPointer();
                    int sPos = trge->chrg.cpMin;
                    int sPosEff = _Effective2Tracked(sPos);
                    // An end of -1 or beyond the effective length is clamped to that length before
                    // conversion.
                    int ePos = trge->chrg.cpMax == -1 || trge->chrg.cpMax > GetContentSize() ? GetContentSize() : trge->chrg.cpMax;
                    int ePosEff = _Effective2Tracked(ePos);
                    // The text is copied with a terminating NUL, and the result is its length
                    // without the NUL.
                    string substr = _GetContentFromTo(sPosEff, ePosEff, true).TextForDNS + '\0';
                    System.Runtime.InteropServices.Marshal.Copy(substr.ToCharArray(), 0,
                        trge->lpstrText, substr.Length);
                    m.Result = (IntPtr)(substr.Length - 1);

                    return true;
                case WM.EM_EXLINEFROMCHAR:
                    if (ACActive)
                        return false;
                    if (_sendToShadowRichText)
                        return false;
                    // An index of -1 means the line of the selection start; others are converted.
                    int charIdxE = m.LParam.ToInt32();
                    if (charIdxE == -1)
                        charIdxE = _SelStart;
                    else
                        charIdxE = _Effective2Tracked(charIdxE);
                    // The line is derived from the character's y position.
                    m.Result = (IntPtr)OffsetToLine(charIdxE);

                    return true;
                case WM.EM_POSFROMCHAR:
                    if (ACActive)
                        return false;
                    if (_sendToShadowRichText)
                        return false;
                    // There are two calling forms. In the first, wParam is a character index
                    // (below 0x10000 or -1) and lParam is 0, and the result packs y into the high
                    // word and x into the low word. In the second, wParam points to a POINT to
                    // fill and lParam holds the index. An index of -1 means the end of the
                    // content.
                    if (((uint)m.WParam.ToInt32() < 0x00010000 || (int)m.WParam.ToInt64() == -1) && m.LParam.ToInt32() == 0)
                    {
                        int charIdx = m.WParam.ToInt32() == -1 ? _ContentSize : _Effective2Tracked(m.WParam.ToInt32());
                        // x and y are client coordinates.
                        _OffsetToXY(charIdx, out int xx, out int yy);
                        // Example: x 12 and y 40 give (40 << 16) | 12 = 2621452.
                        m.Result = (IntPtr)(((yy) << 16) | xx);
                    }
                    else
                    {
                        int charIdx = m.LParam.ToInt32() == -1 ? _ContentSize : _Effective2Tracked(m.LParam.ToInt32());
                        _OffsetToXY(charIdx, out int xx, out int yy);
                        try
                        {
                            // Exceptions from writing through the pointer are swallowed, and the
                            // message still counts as handled.
                            POINT* ppos = (POINT*)m.WParam.ToPointer();
                            ppos->x = xx;
                            ppos->y = yy;
                        }
                        catch (Exception) { }
                    }
                    return true;
                case WM.OCM_NOTIFY:
                    if (ACActive)
                        return false;
                    NMHDR* nmhdr = (NMHDR*)m.LParam.ToPointer();
                    // Notification code 1792 is consumed; every other code goes on to the host.
                    if (nmhdr->code == 1792)
                    {
                        return true;
                    }
                    return false;
                case WM.EM_REPLACESEL:
                    if (ACActive)
                        return false;
                    // lParam points to a NUL-terminated string that replaces the tracked
                    // selection; with the caret off the message is consumed without change.
                    if (_caret.On)
                    {
                        string s = new string((char*)m.LParam.ToPointer());
                        _Replace(_SelStart, _SelEnd, s);
                    }
                    return true;
                case WM.EM_GETSEL:
                    if (ACActive)
                        return false;
                    // Either output pointer may be zero and is then skipped.
                    if ((int)m.WParam.ToInt64() != 0)
                        *(int*)m.WParam.ToPointer() = SelStart;
                    if ((int)m.LParam.ToInt64() != 0)
                        *(int*)m.LParam.ToPointer() = SelEnd;
                    // Both ends are packed into one result only when each fits in 16 bits,
                    // otherwise -1 is returned. Example: 3–7 gives (7 << 16) | 3 = 458755.
                    if (SelStart < 0x00010000 && SelEnd < 0x00010000)
                        m.Result = (IntPtr)(((SelEnd)) << 16 | (SelStart));
                    else
                        m.Result = (IntPtr)(-1);
                    return true;
                case WM.EM_GETFIRSTVISIBLELINE:
                    if (ACActive)
                        return false;
                    m.Result = (IntPtr)FirstVisibleLine();
                    return true;
                case WM.EM_GETLINECOUNT:
                    if (ACActive)
                        return false;
                    m.Result = (IntPtr)_LineCount();
                    return true;
                case WM.EM_LINEINDEX:
                    if (ACActive)
                        return false;
                    // wParam is a line number, -1 meaning the caret's line; the line's first
                    // offset is converted to an effective position. Without tracking, a line past
                    // the end gives -1.
                    m.Result = (IntPtr)_Tracked2Effective(LineIndex((int)m.WParam.ToInt64()));
                    return true;
                case WM.EM_LINEFROMCHAR:
                    if (ACActive)
                        return false;
                    if (_sendToShadowRichText)
                        return false;
                    int charIdx2 = m.WParam.ToInt32();
                    // A negative index means the selection start; others are converted.
                    if (charIdx2 < 0)
                        charIdx2 = _SelStart;
                    else
                        charIdx2 = _Effective2Tracked(charIdx2);
                    // The selection start is used as it is; other indexes were converted first.
                    m.Result = (IntPtr)OffsetToLine(charIdx2);

                    return true;
                case WM.WM_GETTEXTLENGTH:
                    if (ACActive)
                        return false;
                    // The effective length, without tracked-deleted text.
                    m.Result = (IntPtr)GetContentSize();
                    return true;
                case WM.WM_GETTEXT:
                    if (ACActive)
                        return false;
                    // wParam is the buffer size including the NUL. At most that many characters
                    // minus one are copied, and the result is the count without the NUL. Example:
                    // buffer 5 and text "abcdefg" copy "abcd" and return 4.
                    int ndx = m.WParam.ToInt32() - 1;
                    string sx;
                    if (GetContentSize() > ndx)
                        sx = getContentEff().Text.Substring(0, ndx) + '\0';
                    else
                        sx = getContentEff().Text + '\0';
                    System.Runtime.InteropServices.Marshal.Copy(sx.ToCharArray(), 0,
                        m.LParam, sx.Length);
                    m.Result = (IntPtr)(sx.Length - 1);
                    return true;
                    #endregion
            }
            return false;
        }

        void _CheckBaseMessage(ref Message m)
        {
        }

        internal bool WndProc(ref Message m)
        {
            // Background erasing is reported as done without painting; OnPaint fills the client
            // from the back buffer.
            if (m.Msg == (int)WM.WM_ERASEBKGND)
            {
                m.Result = (IntPtr)0;
                return true;
            }
            // IME messages are tried first. Whatever the IME handler leaves unconsumed goes to the
            // own handler, and what that leaves returns false for the host.
            if (_HandleIMEMessages(ref m))
                return true;

            if (_HandleWndProcOwn(ref m))
                return true;

            _CheckBaseMessage(ref m);

            return false;
        }
        #endregion

        /// <summary>
        /// Initial host settings; the size is replaced once the layout computes the needed height.
        /// </summary>
        private void _InitializeComponent()
        {
            _superC.SuspendLayout();
            _superC.AllowDrop = true;
            _superC.AutoSize = false;
            _superC.BackColor = SystemColors.Window;
            _superC.ImeMode = ImeMode.Inherit;
            _superC.Margin = new Padding(0);
            _superC.Name = "EditBox";
            _superC.Size = new Size(170, 84);
            _superC.ResumeLayout(false);
        }
        #region misc
        /// <summary>
        /// Each tab, CR and LF becomes one space, so lengths are kept: "a\r\nb" becomes "a  b".
        /// </summary>
        private static string _PurgeSpecialChars(string s)
        {
            s = s.Replace("\t", " ");
            s = s.Replace("\r", " ");
            s = s.Replace("\n", " ");
            return s;
        }

        /// <summary>
        /// Chooses the undo label in _GetActionText.
        /// </summary>
        private enum Actions
        {
            _INSERT_TAG,
            TYPING,
            DELETE,
            DELETE_BLOCK,
            DELETE_WORD,
            CUT,
            PASTE,
            MOVE,
            FORMATTING,
            DROP,
            AUTOCORRECT,
            AUTOCOMPLETE,
            AUTOPICK,
            REPLACE,
            IME,
            TOGGLECASE
        }
        #endregion

        #region properties
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal bool Test
        {
            get { return _test; }
            // Test mode enables the test-only keys and chords, the debug colours, the meters and
            // unfiltered paste; changing it forces a redraw.
            set
            {
                _test = value;
                _ToDraw = true;
                Options.Test = value;
            }
        }
        #region graphical infrastructure

        internal IGraphicsProvider GraphicsProvider
        {
            // The display options are copied from the provider, then the fonts are rebuilt and the
            // content is laid out again. The fonts must exist before _ReloadContent, which passes
            // them to the layout.
            set
            {
                _gp = value;
                _options.ShowNonPrintable = _gp.ShowNonPrintable;
                _options.TagState = _gp.InlineTagShowState;
                _InitFonts();
                _ReloadContent();
            }
            get { return _gp; }
        }

        internal IAppearanceOptions AppearanceOptions
        {
            // Tag colours come from these options, so existing tags are recoloured before the
            // redraw.
            set
            {
                _options.AppearanceOptions = value;
                if (_uscdata != null)
                    _uscdata.ReColorTags();

                _ToDraw = true;
                _superC.Invalidate();
            }
            get { return _options.AppearanceOptions; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal EditBoxColors BGColor
        {
            set
            {
                // In test mode the background colour is also taken from the control or set
                // transparent; a redraw happens only when the value changes.
                if (Test)
                {
                    Options.BackColor = value == EditBoxColors.UseBackColor ? _superC.BackColor : Color.Transparent;
                }
                if (Options.BGColor != value)
                {
                    Options.BGColor = value;
                    _ToDraw = true;
                    _superC.Invalidate();
                }
            }
            get
            {
                return Options.BGColor;
            }
        }

        internal Color BackColor
        {
            set
            {
                // Outside test mode the setter does nothing.
                if (Test)
                {
                    BGColor = EditBoxColors.UseBackColor;
                }
            }
        }
        #endregion
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal bool ReadOnly
        {
            set
            {
                _options.ReadOnly = value;
                _superC.Invalidate();
            }
            get { return _options.ReadOnly; }
        }
        internal bool RTL
        {
            // false before any content is laid out.
            get { return _uscdata == null ? false : _uscdata.RTL; }
        }
        internal bool Overwrite
        {
            get { return _overwrite; }
            // Switching modes closes autocomplete first.
            set { ACKill(); _overwrite = value; }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal bool DoubleClickEnabled
        {
            get { return _doubleClickEnabled; }
            set { _doubleClickEnabled = value; }
        }
        /// <summary>
        /// Highlight types whose double click raises SignalHighlightDoubleClick instead of
        /// selecting a word.
        /// </summary>
        internal int[] EnabledSignalHighlightDoubleClick { get; set; }
        #region delegates
        #region notifiers
        internal event FormatDisplayHandler PosFormatChanged;
        internal event SelectionChangedHandler SelectionChanged;
        internal event HLCursorIXDelegate HLCursorIXGetter;
        internal event HLMarkupDelegate HLMarkupGetter;
        internal event HiddenCursorDelegate HiddenCursorPropHandler;
        internal event TagInsModeDelegate TagInsModeGetter;
        internal event TagInsertedOrRemovedDelegate TagInsertedOrRemoved;
        internal event HLTooltipsForMarkedTextDelegate HLTooltipsForMarkedTextGetter;
        #endregion

        #region invokers
        internal void RaisePosFormatChanged()
        {
            // Stays silent while ACKill runs; exceptions from handlers go to the application's
            // exception handler.
            if (PosFormatChanged != null && (!blockNotifications))
                try
                {
                    PosFormatChanged();
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Instance.ProcessException(ex);
                }
        }

        internal void RaiseSelectionChanged()
        {
            if (SelectionChanged != null)
                try
                {
                    SelectionChanged();
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Instance.ProcessException(ex);
                }
        }

        private int HLCursorIX
        {
            get { return HLCursorIXGetter == null ? 0 : HLCursorIXGetter(); }
        }

        /// <summary>
        /// In highlight-marking mode, as reported by the host, a left-button drag marks a highlight
        /// instead of selecting, and dragging text is not started.
        /// </summary>
        private bool HLMarkup
        {
            get { return HLMarkupGetter == null ? false : HLMarkupGetter(); }
        }

        internal bool HiddenCursor
        {
            // With a handler attached, the handler holds the value: it is called with null to read
            // and with the new value to write. Otherwise the local field is used.
            get { return HiddenCursorPropHandler == null ? hiddenCursor : HiddenCursorPropHandler(null).Value; }
            set
            {
                if (HiddenCursorPropHandler != null)
                    HiddenCursorPropHandler(value);
                else
                    hiddenCursor = value;

                // The cursor is refreshed at once, and when hiding, the pointer position is
                // recorded for showCursorIfNeeded.
                System.Windows.Forms.Cursor.Current = DefaultCursor;
                if (value)
                    lastVisibleCursorPos = System.Windows.Forms.Cursor.Position;
            }
        }
        /// <summary>
        /// Any client or non-client mouse message other than a move shows a hidden cursor again. A
        /// move does so only when the pointer has left the recorded position, so moves at the same
        /// spot keep it hidden. The range tests rely on the numeric order of the WM values.
        /// </summary>
        private void showCursorIfNeeded(Message m) 
        {
            WM wm = (WM)m.Msg;
            if ((wm >= WM.WM_MOUSEMOVE && wm <= WM.WM_MOUSEWHEEL) || (wm >= WM.WM_NCMOUSEMOVE && wm <= WM.WM_NCXBUTTONDBLCLK))
            {
                if (HiddenCursor)
                {
                    if (wm != WM.WM_MOUSEMOVE && wm != WM.WM_NCMOUSEMOVE)
                        HiddenCursor = false;
                    else
                    {
                        if (System.Windows.Forms.Cursor.Position != lastVisibleCursorPos)
                        {
                            HiddenCursor = false;
                        }
                    }
                }
            }
        }

        private void hideCursorIfNeeded()
        {
            uint v;
            // Reads a system setting by its numeric code. InsertChar calls this method, so a
            // non-zero setting hides the cursor while typing, unless the editor is read-only.
            User32.SystemParametersInfo(0x1000 + 32, 0, out v, 0);
            if (v != 0 && !ReadOnly)
                HiddenCursor = true;
        }

        private bool TagInsMode
        {
            // Requires focus inside the control as well as the host's answer.
            get { return TagInsModeGetter == null ? false : TagInsModeGetter() && _superC.ContainsFocus; }
        }

        private bool HLTooltipsForMarkedText
        {
            get { return HLTooltipsForMarkedTextGetter == null ? false : HLTooltipsForMarkedTextGetter(); }
        }
        #endregion
        #endregion
        #endregion

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal EditContent Content
        {
            get
            {
                // Reading content closes autocomplete first; the result leaves out tracked-deleted
                // text.
                ACKill();
                return getContentEff();
            }
        }

        internal Segment Segment
        {
            get
            {
                ACKill();
                // Built from the same effective content as Content.
                return SegmentConverter.Content2Segment(Content);
            }
        }

        internal EditContent SelectedContent
        {
            get
            {
                ACKill();
                return getSelectedContentEff();
            }
        }
        internal event UndoRedoNotifier UndoRedoChanged;

        /// <summary>
        /// Called through the layout for each edit. It wraps the edit with the highlight snapshot
        /// _Replace took and clears that snapshot, then acts by urBehavior. First and middle items
        /// are held; cancel drops the held items and the pending label; confirm sends the held
        /// items and this one; anything else is sent at once with its label and mark. urBehavior
        /// returns to none afterwards. Without a handler nothing changes.
        /// </summary>
        private void _RaiseUndoRedoChanged(Uniscribe.EditItem urItemInner)
        {
            if (UndoRedoChanged != null)
            {
                IUndoRedo urItem = new HLEditItem(urItemInner, lastHLStart, lastOldHLs, lastNewHLs);
                lastHLStart = -1;
                lastOldHLs = null;
                lastNewHLs = null;
                switch (urBehavior)
                {
                    case AutoComplete.URBehavior.first:
                        acUrItems.Add(urItem);
                        break;
                    case AutoComplete.URBehavior.middle:
                        acUrItems.Add(urItem);
                        break;
                    case AutoComplete.URBehavior.cancel:
                        acUrItems.Clear();
                        _actualURMark = false;
                        _actualURDisplayText = null;
                        break;
                    case AutoComplete.URBehavior.confirm:
                        acUrItems.Add(urItem);
                        for (int i = 0; i < acUrItems.Count; i++)
                        {
                            // Only the first item of an autocomplete sequence carries the mark;
                            // all share the pending label.
                            if (i == 0)
                                _BreakAccumulation();
                            else
                                _actualURMark = false;
                            acUrItems[i].DisplayText = _actualURDisplayText;
                            acUrItems[i].Mark = _actualURMark;

                            try
                            {
                                UndoRedoChanged(acUrItems[i]);
                            }
                            catch (Exception ex)
                            {
                                ExceptionHandler.Instance.ProcessException(ex);
                            }
                        }
                        acUrItems.Clear();
                        _actualURMark = false;
                        _actualURDisplayText = null;

                        break;
                    default:
                        // An edit with no pending label gets the generic replace label.
                        urItem.DisplayText = _actualURDisplayText == null ? _GetActionText(Actions.REPLACE) : _actualURDisplayText;
                        urItem.Mark = _actualURMark;

                        _actualURMark = false;
                        _actualURDisplayText = null;
                        try
                        {
                            UndoRedoChanged(urItem);
                        }
                        catch (Exception ex)
                        {
                            ExceptionHandler.Instance.ProcessException(ex);
                        }
                        break;
                }
                urBehavior = AutoComplete.URBehavior.none;
            }
        }
        /// <summary>
        /// Ends a typing, deleting or IME run: the next undo item is marked and the accumulated
        /// text starts empty.
        /// </summary>
        private void _BreakAccumulation()
        {
            _actualURMark = true;
            _accumulated = new StringBuilder();
            _keyAccumulated = false;
            _delAccumulated = false;
            _IMEComposed = false;
        }

        private void _MarkedUREvent(Actions action)
        {
            _BreakAccumulation();
            _actualURDisplayText = _GetActionText(action);
        }

        /// <summary>
        /// The label's placeholder is filled with display.
        /// </summary>
        private void _MarkedUREvent(Actions action, string display)
        {
            _BreakAccumulation();
            _actualURDisplayText = _GetActionText(action);
            _actualURDisplayText = string.Format(_actualURDisplayText, display);
        }

        private ITextProvider _textProvider = new DefaultTextProvider();

        internal ITextProvider TextProvider
        {
            set
            {
                _textProvider = value;
            }
        }
        /// <summary>
        /// Maps an action to its label. The labels for typing, deleting, IME, tag insertion and
        /// autocomplete are later formatted with the affected text.
        /// </summary>
        private string _GetActionText(Actions action)
        {
            switch (action)
            {
                case Actions.TYPING:
                    return _textProvider.GetText(Texts.URType);
                case Actions.DELETE:
                    return _textProvider.GetText(Texts.URDelete);
                case Actions.DELETE_BLOCK:
                    return _textProvider.GetText(Texts.URDeleteSelection);
                case Actions.DELETE_WORD:
                    return _textProvider.GetText(Texts.URDeleteWord);
                case Actions.CUT:
                    return _textProvider.GetText(Texts.URCut);
                case Actions.PASTE:
                    return _textProvider.GetText(Texts.URPaste);
                case Actions.MOVE:
                    return _textProvider.GetText(Texts.URMove);
                case Actions.FORMATTING:
                    return _textProvider.GetText(Texts.URFormat);
                case Actions.DROP:
                    return _textProvider.GetText(Texts.URDrop);
                case Actions.AUTOCORRECT:
                    return _textProvider.GetText(Texts.URAutoCorrect);
                case Actions.AUTOCOMPLETE:
                    return _textProvider.GetText(Texts.URAutoComplete);
                case Actions.AUTOPICK:
                    return _textProvider.GetText(Texts.URAutoPick);
                case Actions.REPLACE:
                    return _textProvider.GetText(Texts.URReplace);
                case Actions.IME:
                    return _textProvider.GetText(Texts.URIME);
                case Actions.TOGGLECASE:
                    return _textProvider.GetText(Texts.URTOGGLECASE);
                case Actions._INSERT_TAG:
                    return "* insert tag *";
                default:
                    return _textProvider.GetText(Texts.URGeneral);
            }
        }

        #region geometry / layout
        internal int LastX
        {
            get { return _lastX; }
        }

        /// <summary>
        /// Integer division rounds down, so a partly scrolled-off top line is skipped. Example:
        /// line height 16 and VPos 40 give 2 with remainder 8, so 3.
        /// </summary>
        internal int FirstVisibleLine()
        {
            int ret = 0;
            if (_lineHeight != 0)
            {
                ret = VPos / _lineHeight;
                if (_vpos % _lineHeight != 0)
                    ret++;
            }
            return ret;
        }

        /// <summary>
        /// Returns -1 without content, before layout or for a line past the last, and line -1 means
        /// the caret's line. Otherwise the line's top becomes a client y, and the layout is asked
        /// which offset lies at the left border there.
        /// </summary>
        internal int LineIndex(int line)
        {
            if (_uscdata == null || _lineHeight == 0 || line >= _LineCount())
                return -1;
            bool runout;
            int x = XBorder;
            int y;
            if (line == -1)
            {
                _OffsetToXY(_InsPos, out int tx, out y);
            }
            else
            {
                y = line * _lineHeight;
                // From content to client coordinates, which XYToOffset takes.
                y = y + _YBORDER - VPos;
            }
            return _uscdata.XYToOffset(x, y, out int newX, out int newY, out runout);
        }

        private int _LineCount()
        {
            // While layout is pending _fullHeight is -1, which integer division turns into 0 for
            // line heights above one pixel.
            return (_lineHeight == 0 ? 0 : _fullHeight / _lineHeight);
        }

        internal int OffsetToLine(int pos)
        {
            if (_lineHeight == 0)
                return 0;
            if (_uscdata == null)
                return 0;
            // A copy of _lineEnd is passed, so the query leaves the caret's state alone.
            bool bbackup = _lineEnd;
            _uscdata.OffsetToXY(pos, ref bbackup, out int x, out int y);
            y = y - _YBORDER + VPos;

            return y / _lineHeight;
        }

        #region layoutdependent

        internal int XBorder
        {
            get { return _XBORDER; }
            set
            {
                // Values outside the range are ignored; a valid one relayouts at the current width
                // with the minimum height reset to 0.
                if (value > 0 && value < _superC.Width / 2)
                {
                    _XBORDER = value;
                    SetSize(_superC.Width, 0);
                }
            }
        }

        internal int YBorder
        {
            get { return _YBORDER; }
            set
            {
                if (value > 0 && value < _superC.Height / 2)
                {
                    _YBORDER = value;
                    SetSize(_superC.Width, 0);
                }
            }
        }

        private void _OffsetToXY(int pos, out int x, out int y)
        {
            // Without a layout the border corner is returned; a copy of _lineEnd is used, as in
            // OffsetToLine.
            x = XBorder;
            y = YBorder;
            bool lineEnd = _lineEnd;
            if (_uscdata != null)
                _uscdata.OffsetToXY(pos, ref lineEnd, out x, out y);

        }

        internal Point OffsetToXY(int pos)
        {
            _OffsetToXY(pos, out int x, out int y);
            return new Point(x, y);
        }

        internal int TextHeight(int width, int maxHeight)
        {
            // Control height needed for the text at this width: the text height plus both borders
            // and the non-client frame, capped at the maximum. Example: text 48, YBORDER 5 and
            // frame 2 give 60 unless the cap is lower.
            Size bd = _superC.Size - _superC.ClientRectangle.Size;
            _FullHeight(width, maxHeight);
            return Math.Min(_fullHeight + 2 * _YBORDER + bd.Height, _maxHeight);
        }

        private int _SmallestHeight
        {
            get
            {
                Size bd = _superC.Size - _superC.ClientRectangle.Size;
                // One line plus the borders and the frame, the floor for every height computed
                // here.
                return _lineHeight + 2 * _YBORDER + bd.Height;
            }
        }

        #endregion

        #region layoutindependent

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal bool Dirty
        {
            set
            {
                _dirty = value;
                // A new edit invalidates the previous grammar check, which clears its marks.
                if (_dirty)
                    GrammarChecked = false;
            }
            get { return _dirty; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        private bool _ToDraw
        {
            set { _toDraw = value; }
            get { return _toDraw; }
        }

        #endregion

        #region content changers

        /// <summary>
        /// Needs MaxHeight set first. Builds a new layout from the content and copies each
        /// character's highlight field into its attributes. Then it wires the layout callbacks,
        /// starts spelling and grammar when a provider is set, scrolls to the top, and clears Dirty
        /// and the tag cache.
        /// </summary>
        internal void SetContent(EditContent content, bool RTL, bool includesSpellingFlags, bool grammarIgnoreOnce)
        {
            if (_maxHeight == -1)
                throw new ArgumentException("MaxHeight not initialized");
            _fullHeight = -1;
            if (Test)
            {
                MDraw.Reset();
                MPaint.Reset();
                MAnalyse.Reset();
                MAnalyse.Start();
            }
            _uscdata = new Uniscribe.UniscribeData(content.Text,
                content.Attrs,
                content.Tags, _uscFonts, (byte)(RTL ? 1 : 0), _super is EditBoxU, _options);
            // ExtractFields yields one packed value per entry of content.HLs, indexed like
            // content.Attrs.
            ulong[] al = HLObject.ExtractFields(content.HLs);
            for (int i = 0; i < content.Attrs.Length; i++)
                content.Attrs[i].Field(Uniscribe.Attr.Bits.hl, Uniscribe.Attr.Bits.hlLen, al[i]);
            _HL = new List<HLObject>(content.HLs);

            _uscdata.RaisePosFormatChanged = RaisePosFormatChanged;


            _uscdata.RaiseUndoRedoChanged = new Uniscribe.UniscribeData.UndoRedoNotifier(_RaiseUndoRedoChanged);
            _uscdata.RaiseSelectionChanged = RaiseSelectionChanged;

            _includesSpellingFlags = includesSpellingFlags;
            _grammarIgnoreOnce = grammarIgnoreOnce;
            if (HasSpellingProvider)
            {
                _uscdata.AnalyzeSpelling = AnalyzeSpelling;
                _uscdata.RaiseSpellingComplete = RaiseSpellingComplete;
                _uscdata.CollectAllForSpelling(!_includesSpellingFlags);
                _uscdata.SendForSpelling();
                // SendForGrammar returns at once when the spelling flags came with the content.
                SendForGrammar(_includesSpellingFlags);
            }
            _grHL.Clear();
            _lineHeight = _uscdata.LineHeight;
            if (Test)
                MAnalyse.Stop(_uscdata.ContentSize);
            // The VPos setter relayouts, because _fullHeight was reset above.
            VPos = 0;

            _ToDraw = true;
            _superC.Invalidate();
            // Setting Dirty to false leaves the grammar state alone; only true clears it.
            Dirty = false;
            _tagInsHandler.Clear();
        }

        internal void SetContent(EditContent content, bool RTL)
        {
            SetContent(content, RTL, false, false);
        }

        /// <summary>
        /// Lays out the same text again with the current fonts; does nothing before the first
        /// SetContent.
        /// </summary>
        private void _ReloadContent()
        {
            if (_uscdata == null)
                return;
            if (Test)
            {
                MDraw.Reset();
                MPaint.Reset();
                MAnalyse.Reset();
                MAnalyse.Start();
            }
            _uscdata.Reload(_uscFonts);

            _lineHeight = _uscdata.LineHeight;
            if (Test)
                MAnalyse.Stop(_uscdata.ContentSize);

            VPos = 0;

            _ToDraw = true;
            _superC.Invalidate();
        }
        #endregion
        #region options
        internal EditBoxOptions Options
        {
            get
            {
                return _options;
            }
        }

        /// <summary>
        /// Sets a bool option by property name through reflection; an unknown name makes
        /// GetProperty return null and the call throws.
        /// </summary>
        internal void SetOption(string name, bool value)
        {
            var pi = typeof(EditBoxOptions).GetProperty(name);
            pi.SetValue(_options, value, null);
            _ToDraw = true;
            _superC.Invalidate();
        }
        #endregion
        #endregion

        #region paint
        /// <summary>
        /// The back buffer is re-rendered only when a redraw is pending or no buffer exists yet;
        /// otherwise the last one is copied. Its width leaves out the scrollbar. Paint handlers run
        /// after the copy, so they draw on top.
        /// </summary>
        internal void OnPaint(PaintEventArgs e)
        {
            if (Test && _uscdata != null)
                MPaint.Start();
            if (_ToDraw || _dbbmp == null)
            {
                if (Test && _uscdata != null)
                    MDraw.Start();
                if (_dbbmp != null)
                    _dbbmp.Dispose();
                _dbbmp = new Bitmap(_superC.ClientRectangle.Width - (_sb.Visible ? _sb.ClientRectangle.Width : 0),
                    _superC.ClientRectangle.Height);
                _Draw();
                if (Test && _uscdata != null)
                    MDraw.Stop(_uscdata.ContentSize);
            }
            e.Graphics.DrawImage(_dbbmp, 0, 0);
            if (Paint != null)
                Paint(_superC, e);

            if (Test && _uscdata != null)
                MPaint.Stop(_uscdata.ContentSize);
        }
        #endregion

        #region mouse
        #region helpers
        /// <summary>
        /// Returns true when a text highlight of an enabled type covers pos.
        /// SignalHighlightDoubleClick is raised for the first such highlight, and word selection is
        /// then skipped. A pos equal to _HL.Count lies past the last character.
        /// </summary>
        private bool _HandleSignalHighlightDoubleClick(int pos)
        {
            if (_uscdata.Empty)
                return false;
            if (SignalHighlightDoubleClick == null)
                return false;
            if (pos == _HL.Count || _HL[pos] == null)
                return false;
            foreach (KeyValuePair<object, HLItem> v in _HL[pos])
            {
                if (v.Value is HLItemText && EnabledSignalHighlightDoubleClick.Contains(v.Value.Type))
                {
                    try
                    {
                        SignalHighlightDoubleClick(v.Value.Type, pos);
                    }
                    catch (Exception e)
                    {
                        ExceptionHandler.Instance.ProcessException(e);
                    }
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region protected
        /// <summary>
        /// called when our container detects a doubleclick
        /// </summary>
        /// <param name="e">MouseEventArgs</param>
        protected void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (MouseDoubleClick != null)
                try
                {
                    MouseDoubleClick(_superC, e);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Instance.ProcessException(ex);
                }
            // The event goes out for every double click. Selection follows only when double click
            // is enabled, no tag lies under the pointer, the button is left and there is content.
            if (!DoubleClickEnabled || _tagInsHandler.ActiveTagContent())
                return;

            if (e.Button != MouseButtons.Left)
                return;

            if (_uscdata == null)
                return;
            int newX, newY;
            int charUnderCursor = _uscdata.XYToOffset(e.X, e.Y, out newX, out newY, out _lineEnd, out _pointedRTL);

            // The offset returned can be the character after the point, so stepping back keeps the
            // word (and the highlight) under the pointer. In RTL text the comparison is mirrored.
            if (_pointedRTL)
            {
                if (newX < e.X)
                    charUnderCursor = _uscdata.PrevChar(charUnderCursor);
            }
            else
            {
                if (newX > e.X)
                    charUnderCursor = _uscdata.PrevChar(charUnderCursor);
            }
            if (_HandleSignalHighlightDoubleClick(charUnderCursor))
                return;
            // The end is the next word boundary after the character and the start the boundary
            // before that end, giving the word that contains it.
            _wordSelEnd = _uscdata.NextWord(charUnderCursor);
            _wordSelStart = _uscdata.PrevWord(_wordSelEnd);
            // Capture and _doubleClickDown let MouseMove extend the selection by words until
            // MouseUp.
            _doubleClickDown = true;
            _superC.Capture = true;
            _SetSelection(_wordSelStart, _wordSelEnd);
            _uscdata.WordSelected = true;

            _uscdata.OffsetToXY(_InsPos, ref _lineEnd, out newX, out newY);
            _SetCaretPos(newX, newY);
            _ToDraw = true;
        }
        protected void OnMouseClick(MouseEventArgs e)
        {
            if (MouseClick != null)
                try
                {
                    MouseClick(_superC, e);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Instance.ProcessException(ex);
                }
        }
        #endregion
        #region internal
        #region event
        /// <summary>
        /// called when our container has mouse activity
        /// </summary>
        internal bool OnMouseMsg(object sender, ref MouseEventArgs e, MouseSB.Msg m, bool sink)
        {
            // Passes back the result of the matching handler; without sink it returns false.
            if (sink)
                switch (m)
                {
                    case MouseSB.Msg.Down: return MouseDown(e);
                    case MouseSB.Msg.Move: return MouseMove(e);
                    case MouseSB.Msg.Up: return MouseUp(e); 
                }
            return false;
        }

        internal bool OnMouseLeft(object sender)
        {
            return false;
        }
        #endregion event

        #region internal impl

        /// <summary>
        /// called when our container detects a mousedown
        /// </summary>
        /// <param name="e"></param>
        bool MouseDown(MouseEventArgs e)
        {
            // Without content it returns true at once. Autocomplete is closed and the typing run
            // ended before anything else.
            if (_uscdata == null)
                return true;
            ACKill();
            _BreakAccumulation();
            int charUnderCursor = _uscdata.XYToOffset(e.X, e.Y, out int newX, out int newY, out _lineEnd, out _pointedRTL);
            // In tag insertion mode a left click acts on what the cursor chose: it deletes the tag
            // under the pointer or inserts the offered tag at the click, and nothing else happens.
            if (e.Button == MouseButtons.Left && TagInsMode && _superC.ContainsFocus)
            {
                EditContent tagContentUnderMouse;
                int deletePos;
                if (_tagInsHandler.ActiveTagContent(out tagContentUnderMouse, out deletePos))
                {
                    if (deletePos != -1)
                    {
                        _MarkedUREvent(Actions.DELETE);
                        _Replace(deletePos, _uscdata.NextChar(deletePos), "");
                    }
                    else
                    {
                        // The undo label names the tag through its URDisplayText.
                        _MarkedUREvent(Actions._INSERT_TAG, tagContentUnderMouse.Tags[0].URDisplayText);
                        _Replace(charUnderCursor, charUnderCursor, tagContentUnderMouse);
                    }
                    if (TagInsertedOrRemoved != null) TagInsertedOrRemoved();
                    return false;
                }
            }

            SetFocus();
            _lastX = -1;

            // A right click inside the selection leaves the selection as it is; the offset is
            // corrected as in OnMouseDoubleClick.
            if (e.Button == MouseButtons.Right && HasSelection)
            {
                int charUnderCursorCorr = charUnderCursor;
                if (_pointedRTL)
                {
                    if (newX < e.X)
                        charUnderCursorCorr = _uscdata.PrevChar(charUnderCursor);
                }
                else
                {
                    if (newX > e.X)
                        charUnderCursorCorr = _uscdata.PrevChar(charUnderCursor);
                }
                if (charUnderCursorCorr >= _SelStart && charUnderCursorCorr < _SelEnd)
                    return true;
            }
            // A left click may start dragging text; when that drag ends with an effect, nothing
            // else is done.
            if (e.Button == MouseButtons.Left && !HLMarkup && !TagInsMode)
                if (_dndContext.DoDragDrop(e.Location))
                    return true;

            // Shift extends the selection to the click. Otherwise the caret moves there and the
            // mouse is captured while the left button is down, so moves outside the control still
            // arrive.
            if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
            {
                _MoveSelection(charUnderCursor);
                _ScrollInCaret(ref newY);
                _SetCaretPos(newX, newY);
            }
            else
            {
                SetCaret(charUnderCursor, newX, newY);
                if (Control.MouseButtons == MouseButtons.Left)
                    _superC.Capture = true;
            }
            return false;
        }

        bool MouseUp(MouseEventArgs e)
        {
            // Ends any word drag started by a double click.
            _superC.Capture = false;
            _doubleClickDown = false;
            _wordSelStart = -1;
            _wordSelEnd = -1;
            if (_uscdata == null)
                return true;
            return false;
        }
        bool MouseMove(MouseEventArgs e)
        {
            if (_uscdata == null)
                return true;
            int charUnderCursor = _uscdata.XYToOffset(e.X, e.Y, out int newX, out int newY, out _lineEnd);

            // While dragging with the left button, a word drag keeps the original word and extends
            // by whole words away from it. Any other drag marks a highlight or extends the
            // selection. The caret is then scrolled into view.
            if (_superC.Capture && e.Button == MouseButtons.Left)
            {
                if (_doubleClickDown && _wordSelStart != -1 && _wordSelEnd != -1)
                {
                    // Example: original word 10–15 and pointer at 3 select from 15 back to the
                    // word boundary before 3.
                    if (charUnderCursor < _wordSelStart)
                        _SetSelection(_wordSelEnd, _uscdata.PrevWord(charUnderCursor));
                    else if (charUnderCursor >= _wordSelEnd)
                        _SetSelection(_wordSelStart, _uscdata.NextWord(charUnderCursor));
                    else
                        _SetSelection(_wordSelStart, _wordSelEnd);
                    _uscdata.OffsetToXY(_InsPos, ref _lineEnd, out newX, out newY);
                }
                else
                {
                    if (HLMarkup)
                        _MoveHLMarkup(charUnderCursor, CustomCursors.Data.Instance.HLType(HLCursorIX));
                    else
                        _MoveSelection(charUnderCursor);
                }
                _ScrollInCaret(ref newY);
                _SetCaretPos(newX, newY);
            }
            else
            {
                // Without a drag, the tooltip shows the highlight text and the spelling or grammar
                // text under the pointer, joined by a dashed line when both exist; it is set only
                // when it differs.
                if (charUnderCursor < _ContentSize)
                {
                    string trackedHL = "";
                    if (_HL != null && charUnderCursor < _HL.Count)
                        if (_HL[charUnderCursor] != null)
                            trackedHL = _HL[charUnderCursor].TooltipText(HLTooltipsForMarkedText);
                    string spellGrammar = "";
                    if (_grHL != null && charUnderCursor < _grHL.Count)
                        if (_grHL[charUnderCursor] != null)
                            spellGrammar = _grHL[charUnderCursor].TooltipText(true);
                    string s = trackedHL != ""
                        && spellGrammar != "" ? trackedHL + "\r\n--------------\r\n" + spellGrammar : trackedHL + spellGrammar;

                    if (s != _hltt.GetToolTip(_superC))
                        _hltt.SetToolTip(_superC, s);
                }
            }
            return false;
        }
        #endregion

        #endregion
        #endregion

        #region keyboard
        #region helpers

        private bool _handleAutoCorrect()
        {
            bool ok = false; // Kontextuális csere megtörtént-e
            if (_autoCorrectEnvironment != null)
            {
                // The last LookBack characters before the caret, matched against the rules.
                string tail = _uscdata.Tail(_autoCorrectEnvironment.IAutoCorrectController.LookBack);

                // Jobb oldal alapján kontextuális
                StringPair acRule = _autoCorrectEnvironment.IAutoCorrectController.LongestRightSideMatch(tail);
                if (acRule != null)
                {
                    // Kell a kezdőbetűt megvizsgálni
                    string tailN = tail.Substring(tail.Length - acRule.S1.Length);

                    string s1 = acRule.S1;
                    string s2 = acRule.S2;
                    // Case variants are tried in the order first capital, word capitals, all
                    // capitals, no capitals, each applied to the previous variant. The replacement
                    // gets the casing of the variant that matched, or stays as written when none
                    // matched. Example: rule "teh" to "the" and typed "Teh" give "The".
                    if (s1 != tailN)
                    {
                        s1 = _case.Toggled(s1, Case.State.firstcap);
                        if (s1 == tailN)
                            s2 = _case.Toggled(s2, Case.State.firstcap);
                        else
                        {
                            s1 = _case.Toggled(s1, Case.State.wordcaps);
                            if (s1 == tailN)
                                s2 = _case.Toggled(s2, Case.State.wordcaps);
                            else
                            {
                                s1 = _case.Toggled(s1, Case.State.allcaps);
                                if (s1 == tailN)
                                    s2 = _case.Toggled(s2, Case.State.allcaps);
                                else
                                {
                                    s1 = _case.Toggled(s1, Case.State.nocaps);
                                    if (s1 == tailN)
                                        s2 = _case.Toggled(s2, Case.State.nocaps);
                                }
                            }
                        }


                    }
                    _MarkedUREvent(Actions.AUTOCORRECT);
                    // Replaces from the rule's left-side length before the selection start through
                    // the selection end.
                    _Replace(_SelStart - acRule.S1.Length, _SelEnd, s2);
                    ok = true;
                }
                else
                {
                    // Algoritmikus szabály alapján próbálkozunk
                    acRule = _autoCorrectEnvironment.IAutoCorrectController.AlgorithmicAutoCorrect(tail);
                    if (acRule != null)
                    {
                        _MarkedUREvent(Actions.AUTOCORRECT);
                        _Replace(_SelStart - acRule.S1.Length, _SelEnd, acRule.S2);
                        ok = true;
                    }
                }
            }
            return ok;
        }
        #endregion
        /// <summary>
        /// Ignored when read-only. SuspendUpdate holds back size notifications until the insert,
        /// autocorrect and autocomplete steps are done. Autocomplete is told before the insert, and
        /// after it unless autocorrect replaced text.
        /// </summary>
        internal void InsertChar(char c)
        {
            if (ReadOnly)
                return;
            hideCursorIfNeeded();

            _lineEnd = false;
            _lastX = -1;

            using (new SuspendUpdate(this))
            {
                _AC.HandleCharBeforeInsert(c);
                int rpEnd = _SelEnd;
                // Overwrite takes the next character only without a selection, and never reaches
                // past the end of the content.
                if (Overwrite && !HasSelection)
                    rpEnd = Math.Min(_ContentSize, _uscdata.NextChar(rpEnd));
                // A deletion or IME run before this closes, so typing starts a new undo item;
                // consecutive characters then share one label built from _accumulated. Example:
                // typing "a" then "b" formats the label with "a", then "ab".
                if (_delAccumulated || _IMEComposed || _IMEResWritten)
                {
                    _accumulated = new StringBuilder();
                    _delAccumulated = false;
                    _IMEComposed = false;
                    _IMEResWritten = false;
                    _actualURMark = true;
                }
                _keyAccumulated = true;
                _accumulated.Append(c);
                _actualURDisplayText = _GetActionText(Actions.TYPING);
                _actualURDisplayText = string.Format(_actualURDisplayText, _accumulated);
                EditContent toInsert = new EditContent(c.ToString(), _ActualAttrArray(1), null, null);
                _Replace(_SelStart, rpEnd, toInsert);
                if (!_handleAutoCorrect())
                    _AC.HandleCharAfterInsert();
            }
        }

        protected void OnKeyPress(KeyPressEventArgs e)
        {
            // A key already handled in OnKeyDown also loses its character.
            if (_eatKey)
            {
                e.Handled = true;
                return;
            }
            // Control characters are ignored here; Backspace and the like are handled in
            // OnKeyDown.
            if (!Char.IsControl(e.KeyChar))
            {
                doKeySound();
                InsertChar(e.KeyChar);
            }
        }

        /// <summary>
        /// Marks Tab, Left, Right and, without Ctrl or with Ctrl+Shift, Up and Down as input keys
        /// so they reach OnKeyDown instead of moving focus; Tab also raises TabPressed here.
        /// </summary>
        protected void OnPreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            controlPressed = false;
            if (e.KeyCode == Keys.Tab && !e.Control)
            {
                if (TabPressed != null)
                {
                    if (!ACActive || (_AC.ConfirmKey & ACConfirmKeys.Tab) != ACConfirmKeys.Tab)
                        try
                        {
                            TabPressed(_superC);
                        }
                        catch (Exception ex)
                        {
                            ExceptionHandler.Instance.ProcessException(ex);
                        }
                }
                e.IsInputKey = true;
                return;
            }
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
            {
                e.IsInputKey = true;
                return;
            }
            if (!e.Control || (e.Control && e.Shift))
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                    e.IsInputKey = true;
        }

        protected void OnKeyDown(KeyEventArgs e)
        {
            // Only Ctrl pressed alone, outside highlight marking and tag insertion, arms the
            // autopick toggle; any other key disarms it.
            if (e.KeyCode == Keys.ControlKey)
            {
                if (!controlPressed && !HLMarkup && !TagInsMode)
                    controlPressed = true;
            }
            else controlPressed = false;

            // Handlers run in order, and the first that takes the key ends processing.
            if (_AC.HandleKeyDown(e))
                return;

            if (KeyPressed != null)
                try
                {
                    KeyPressed(e);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Instance.ProcessException(ex);
                }
            // Cleared after autocomplete and KeyPressed, so only the handlers below decide whether
            // the character is dropped.
            _eatKey = false;
            if (_GridNavigation(e))
                return;
            if (_Navigate(e))
                return;
            if (_ControlNum(e))
                return;
            if (_TestOnlyKeys(e))
                return;
            if (forbiddenChord(e))
                return;
            if (specialChord(e))
                return;
            int charUnderCaret = _InsPos;
            switch (e.KeyCode)
            {
                case Keys.Back:
                    _AC.HandleCancel(true);
                    _lastX = -1;
                    if (HasSelection)
                    {
                        _MarkedUREvent(Actions.DELETE_BLOCK);
                        // The arguments go end-first; _Replace orders them for its highlight
                        // bookkeeping and passes them to the layout as given.
                        _Replace(_SelEnd, _SelStart, "");
                    }
                    else
                        if (e.Control)
                    {
                        _MarkedUREvent(Actions.DELETE_WORD);
                        _Replace(_InsPos, _uscdata.PrevWord(_InsPos), "");
                    }
                    else
                    {
                        // A typing or IME run before this closes, so deletions form their own undo
                        // item.
                        if (_keyAccumulated || _IMEComposed)
                        {
                            _accumulated = new StringBuilder();
                            _keyAccumulated = false;
                            _IMEComposed = false;
                            _actualURMark = true;
                        }
                        _delAccumulated = true;
                        // Each removed character goes in front of the accumulated text, so the
                        // label reads in text order. Example: deleting "c" and then "b" from "abc"
                        // gives "bc".
                        _accumulated = new StringBuilder(_uscdata.URDisplaySubString(_uscdata.PrevChar(_InsPos), _InsPos)).Append(_accumulated);
                        _actualURDisplayText = _GetActionText(Actions.DELETE);
                        _lineEnd = false;
                        // The sound plays only when there is a character before the caret.
                        if (_InsPos > 0)
                            doKeySound();
                        _Replace(_InsPos, _uscdata.PrevChar(_InsPos), "");
                    }
                    break;
                case Keys.Delete:
                    ACKill();
                    _lastX = -1;
                    if (HasSelection)
                    {
                        _MarkedUREvent(Actions.DELETE_BLOCK);
                        _Replace(_SelStart, _SelEnd, "");
                    }
                    else
                        if (e.Control)
                    {
                        _MarkedUREvent(Actions.DELETE_WORD);
                        _Replace(_InsPos, _uscdata.NextWord(_InsPos), "");
                    }
                    else
                    {
                        if (_keyAccumulated || _IMEComposed)
                        {
                            _accumulated = new StringBuilder();
                            _keyAccumulated = false;
                            _IMEComposed = false;
                            _actualURMark = true;
                        }
                        _delAccumulated = true;
                        // Forward deletion appends, since each removed character follows the
                        // previous one.
                        _accumulated.Append(_uscdata.URDisplaySubString(_InsPos, _uscdata.NextChar(_InsPos)));
                        _actualURDisplayText = _GetActionText(Actions.DELETE);
                        _lineEnd = false;
                        if (_InsPos < ContentSize)
                            doKeySound();
                        _Replace(_InsPos, _uscdata.NextChar(_InsPos), "");
                    }
                    break;
                case Keys.A:
                    if (e.Control && !e.Shift && !e.Alt)
                    {
                        ACKill();
                        SelectAllText();
                        // The character message that follows is dropped.
                        _eatKey = true;
                    }
                    break;
            }
        }

        protected void OnVScroll(object sender, ScrollEventArgs se)
        {
            ACKill();
            // A scrollbar drag sets the offset through VPos, which clamps and relayouts.
            VPos = se.NewValue;
        }

        #endregion

        #region misc
        /// <summary>
        /// Default attributes with the font key from the options, used for newly typed text.
        /// </summary>
        private Uniscribe.Attr _ActualAttr()
        {
            Uniscribe.Attr at = Uniscribe.Attr.Default;
            at.fontKey = Options.FontKey;
            return at;
        }

        private Uniscribe.Attr[] _ActualAttrArray(int len)
        {
            Uniscribe.Attr[] attrs = new Uniscribe.Attr[len];
            for (int i = 0; i < attrs.Length; i++)
                attrs[i] = _ActualAttr();
            return attrs;
        }

        private bool _ActualInputRTL()
        {
            // Reads the direction of the current keyboard layout's culture.
            return InputLanguage.CurrentInputLanguage.Culture.TextInfo.IsRightToLeft;
        }

        private bool[] _ActualInputRTLArray(int len)
        {
            bool[] rtls = new bool[len];
            for (int i = 0; i < rtls.Length; i++)
                rtls[i] = _ActualInputRTL();
            return rtls;
        }
        private void _UpdateCaret()
        {
            _caret.Show();
        }

        /// <summary>
        /// Keeps the caret line inside the client. Above the top border the offset moves up to a
        /// whole-line position: VPos 40, y 2 and height 16 give 42 / 16 * 16 = 32. Below the bottom
        /// it moves down by the overshoot: bottom 100, YBORDER 5, height 16 and y 90 scroll 11 and
        /// leave y at 79.
        /// </summary>
        private void _ScrollInCaret(ref int y)
        {
            if (y < _YBORDER)
            {
                VPos = (VPos + y) / _lineHeight * _lineHeight;
                y = _YBORDER;
            }
            if (y + _lineHeight > _superC.ClientRectangle.Bottom - _YBORDER)
            {
                VPos = VPos + (y + _lineHeight - _superC.ClientRectangle.Bottom + _YBORDER);
                y = _superC.ClientRectangle.Bottom - _YBORDER - _lineHeight;
            }
        }

        private delegate void CHXYDel(ref int x, ref int y, out bool runout); //changes x and y values and also gives back if the y val is overshot

        /// <summary>
        /// Takes the caret's point, lets the delegate move it, scrolls it into view and asks which
        /// offset lies at the new point; runout comes from the delegate.
        /// </summary>
        private int _ChangeXY(CHXYDel Del, out int newX, out int newY, out bool runout)
        {
            _uscdata.OffsetToXY(_InsPos, ref _lineEnd, out int x, out int y);

            Del(ref x, ref y, out runout);
            _ScrollInCaret(ref y);
            return _uscdata.XYToOffset(x, y, out newX, out newY, out _lineEnd);
        }

        private delegate int CHPosDel();

        /// <summary>
        /// Gets the offset from the delegate and then its point; both steps may change _lineEnd.
        /// </summary>
        private int _ChangePos(CHPosDel Del, out int newX, out int newY)
        {
            int pos = Del();
            _uscdata.OffsetToXY(pos, ref _lineEnd, out newX, out newY);
            return pos;
        }

        private void _StepUp(ref int x, ref int y, out bool runout)
        {
            // The first vertical step stores the column and later ones reuse it; horizontal moves
            // reset _lastX.
            if (_lastX != -1)
                x = _lastX;
            else
                _lastX = x;
            y = y - _lineHeight;
            // Runout when the new line starts above the content. Example: a caret at y 5 with VPos
            // 0 steps to -11.
            runout = VPos + y < 0;
        }

        private void _StepDown(ref int x, ref int y, out bool runout)
        {
            if (_lastX != -1)
                x = _lastX;
            else
                _lastX = x;
            y = y + _lineHeight;
            // Runout when the new line starts below the full text height.
            runout = VPos + y > _fullHeight;
        }

        private bool forbiddenChord(KeyEventArgs e)
        {
            foreach (chord c in _forbiddenChords)
                if (e.KeyData == c.keys)
                {
                    _eatKey = true;
                    return true;
                }
            return false;
        }
        private bool specialChord(KeyEventArgs e)
        {
            // Chords marked test-only count only in test mode.
            foreach (chord c in _specChords)
                if (e.KeyData == c.keys && (!c.testOnly || Test))
                {
                    // The chord's character goes through InsertChar like a typed one, so it joins
                    // the typing run.
                    InsertChar(c.c);
                    _eatKey = true;
                    return true;
                }
            return false;
        }

        private bool _TestOnlyKeys(KeyEventArgs e)
        {
            // Ctrl+F5 toggles change tracking in every mode; the keys below need test mode.
            if (e.KeyCode == Keys.F5 && !e.Shift && e.Control && !e.Alt)
            {
                ACKill();
                TrackChanges = !TrackChanges;
                return true;
            }
            if (!_test)
                return false;
            switch (e.KeyCode)
            {

                case Keys.F1:
                    ACKill();
                    // Test tags are named with the key and the current UTC time.
                    InsertTag("F1 " + System.DateTime.UtcNow.ToString("T"), EbTag.OpeningType.Open);
                    _eatKey = true;
                    return true;
                case Keys.F2:
                    ACKill();
                    InsertTag("F2 " + System.DateTime.UtcNow.ToString("T"), EbTag.OpeningType.Close);
                    _eatKey = true;
                    return true;
                case Keys.F3:
                    ACKill();
                    if (e.Shift)
                        ToggleCase();
                    else
                        InsertTag("F3 " + System.DateTime.UtcNow.ToString("T"), EbTag.OpeningType.Empty);
                    _eatKey = true;
                    return true;
                case Keys.F4:
                    ACKill();
                    InsertTag("", EbTag.OpeningType.MemoQ);
                    _eatKey = true;
                    return true;
                case Keys.B:
                    if (e.Control && !e.Shift && !e.Alt)
                    {
                        ACKill();
                        Uniscribe.Attr at = Uniscribe.Attr.Default;
                        at.bold = true;
                        if (!ApplyFormatting(at)) // if empty string is selected, it changes options for the next insertion
                        {
                            _options.Bold = !_options.Bold;
                            _uscdata.NotifyAboutFormat();
                        }
                        _eatKey = true;
                        return true;
                    }
                    else if (e.Control && e.Shift && !e.Alt)
                    {
                        ACKill();
                        // The swap direction follows the text direction, so the word moves
                        // visually left.
                        if (_uscdata.LTR)
                            _SwapWithPrevWord();
                        else
                            _SwapWithNextWord();
                        _eatKey = true;
                        return true;
                    }
                    return false;
                case Keys.I:
                    if (e.Control && !e.Shift && !e.Alt)
                    {
                        ACKill();
                        Uniscribe.Attr at = Uniscribe.Attr.Default;
                        at.italic = true;
                        if (!ApplyFormatting(at)) // if empty string is selected, it changes options for the next insertion
                        {
                            _options.Italic = !_options.Italic;
                            _uscdata.NotifyAboutFormat();
                        }
                        _eatKey = true;
                        return true;
                    }
                    return false;
                case Keys.U:
                    if (e.Control && !e.Shift && !e.Alt)
                    {
                        ACKill();
                        Uniscribe.Attr at = Uniscribe.Attr.Default;
                        at.underline = true;
                        if (!ApplyFormatting(at)) // if empty string is selected, it changes options for the next insertion
                        {
                            _options.Underline = !_options.Underline;
                            _uscdata.NotifyAboutFormat();
                        }
                        _eatKey = true;
                        return true;
                    }
                    return false;
                case Keys.Delete:
                    if (e.Shift)
                    {
                        ACKill();
                        CopyToClipBoard(true);
                        _eatKey = true;
                        return true;
                    }
                    return false;
                case Keys.Insert:
                    if (e.Control)
                    {
                        ACKill();
                        CopyToClipBoard(false);
                        _eatKey = true;
                        return true;
                    }
                    if (e.Shift)
                    {
                        ACKill();
                        PasteFromClipBoard(!Test);
                        _eatKey = true;
                        return true;
                    }
                    return false;
                case Keys.N:
                    if (e.Control && e.Shift && !e.Alt)
                    {
                        ACKill();
                        // The word moves visually right.
                        if (_uscdata.LTR)
                            _SwapWithNextWord();
                        else
                            _SwapWithPrevWord();
                        _eatKey = true;
                        return true;
                    }
                    return false;
                case Keys.C:
                    if (e.Control && !e.Shift && !e.Alt)
                    {
                        ACKill();
                        CopyToClipBoard(false);
                        _eatKey = true;
                        return true;
                    }
                    return false;
                case Keys.X:
                    if (e.Control && !e.Shift && !e.Alt)
                    {
                        ACKill();
                        CopyToClipBoard(true);
                        _eatKey = true;
                        return true;
                    }
                    return false;
                case Keys.V:
                    if (e.Control && !e.Shift && !e.Alt)
                    {
                        ACKill();
                        PasteFromClipBoard(!Test);
                        _eatKey = true;
                        return true;
                    }
                    return false;
                case Keys.W:
                    return false;
            }
            return false;
        }
        /// <summary>
        /// Moves the caret for navigation keys and returns true when it did. The lambdas compute
        /// the target offset and reset _lastX. Right and Left choose forward or backward from the
        /// text direction, and with a selection and no Shift they collapse it to one end.
        /// Afterwards Shift extends the selection, otherwise the caret moves, and the typing run
        /// ends.
        /// </summary>
        private bool _Navigate(KeyEventArgs e)
        {
            #region key-specific method declarations
            #region right
            CHPosDel CHPosNextChar = () =>
            {
                _lastX = -1;
                _lineEnd = false;
                return _uscdata.NextChar(_InsPos);
            };
            CHPosDel CHPosPrevChar = () =>
            {
                _lastX = -1;
                _lineEnd = false;
                return _uscdata.PrevChar(_InsPos);
            };
            CHPosDel CHPosSelStart = () =>
            {
                _lastX = -1;
                return _SelStart;
            };
            CHPosDel CHPosSelEnd = () =>
            {
                _lastX = -1;
                return _SelEnd;
            };
            CHPosDel CHPosNextWord = () =>
            {
                _lastX = -1;
                return _uscdata.NextWord(_InsPos);
            };
            CHPosDel CHPosPrevWord = () =>
            {
                _lastX = -1;
                return _uscdata.PrevWord(_InsPos);
            };
            #endregion
            #region left
            // These set _lineEnd true where the Right lambdas set it false.
            CHPosDel CHPosNextChar1 = () =>
            {
                _lastX = -1;
                _lineEnd = true;
                return _uscdata.NextChar(_InsPos);
            };
            CHPosDel CHPosPrevChar1 = () =>
            {
                _lastX = -1;
                _lineEnd = true;
                return _uscdata.PrevChar(_InsPos);
            };
            CHPosDel CHPosPrevWord1 = () =>
            {
                _lastX = -1;
                return _uscdata.PrevWord(_InsPos);
            };
            CHPosDel CHPosNextWord1 = () =>
            {
                _lastX = -1;
                return _uscdata.NextWord(_InsPos);
            };
            #endregion
            #region updown
            CHXYDel CHXYUp = _StepUp;
            CHXYDel CHXYDown = _StepDown;
            #endregion
            #region pgupdown
            CHPosDel CHPosFirst = () =>
            {
                _lastX = -1;
                return 0;
            };
            CHPosDel CHPosLast = () =>
            {
                _lastX = -1;
                return _ContentSize;
            };
            #endregion
            #region homeend
            // HomePos and EndPos may update _lineEnd.
            CHPosDel CHPosHome = () =>
            {
                _lastX = -1;
                if (_uscdata == null)
                    return 0;
                return _uscdata.HomePos(_InsPos, ref _lineEnd);
            };
            CHPosDel CHPosEnd = () =>
            {
                _lastX = -1;
                if (_uscdata == null)
                    return 0;
                return _uscdata.EndPos(_InsPos, ref _lineEnd);
            };
            #endregion
            #endregion key-specific method declarations

            int newPos, newX, newY;
            bool runout;
            #region specific_methods_calls
            switch (e.KeyCode)
            {
                #region right
                // In right-to-left text Right moves backward, and with a selection it collapses to
                // the end lying to the right on screen.
                case Keys.Right:
                    ACKill();
                    if (HasSelection && !e.Shift)
                    {
                        if (!_uscdata.LTR)
                            newPos = _ChangePos(CHPosSelStart, out newX, out newY);
                        else
                            newPos = _ChangePos(CHPosSelEnd, out newX, out newY);
                    }
                    else if (e.Control)
                    {
                        if (!_uscdata.LTR)
                            newPos = _ChangePos(CHPosPrevWord, out newX, out newY);
                        else
                            newPos = _ChangePos(CHPosNextWord, out newX, out newY);
                    }
                    else
                    {
                        if (!_uscdata.LTR)
                            newPos = _ChangePos(CHPosPrevChar, out newX, out newY);
                        else
                            newPos = _ChangePos(CHPosNextChar, out newX, out newY);
                    }
                    break;
                #endregion
                #region left
                case Keys.Left:
                    ACKill();
                    if (HasSelection && !e.Shift)
                    {
                        if (!_uscdata.LTR)
                            newPos = _ChangePos(CHPosSelEnd, out newX, out newY);
                        else
                            newPos = _ChangePos(CHPosSelStart, out newX, out newY);
                    }
                    else if (e.Control)
                    {
                        if (!_uscdata.LTR)
                            newPos = _ChangePos(CHPosNextWord1, out newX, out newY);
                        else
                            newPos = _ChangePos(CHPosPrevWord1, out newX, out newY);
                    }
                    else
                    {
                        if (!_uscdata.LTR)
                            newPos = _ChangePos(CHPosNextChar1, out newX, out newY);
                        else
                            newPos = _ChangePos(CHPosPrevChar1, out newX, out newY);
                    }

                    break;
                #endregion
                #region updown
                case Keys.Up:
                    ACKill();
                    // With UpDownLeaves, Shift+Up leaves the editor at once through the event.
                    if (CaretRunOutAtTop != null && UpDownLeaves && e.Shift)
                    {
                        try
                        {
                            CaretRunOutAtTop(_superC, _lastX);
                        }
                        catch (Exception ex)
                        {
                            ExceptionHandler.Instance.ProcessException(ex);
                        }
                        return true;
                    }
                    // Alt+Up and Ctrl+Up are left to others.
                    if (e.Alt || e.Control)
                        return false;

                    newPos = _ChangeXY(CHXYUp, out newX, out newY, out runout);
                    // When the step would leave the text, Shift selects to the start and otherwise
                    // the event takes over with the caret unchanged; without a handler the stepped
                    // position is used.
                    if (runout)
                    {
                        if (e.Shift && _InsPos != 0)
                        {
                            newPos = _ChangePos(CHPosFirst, out newX, out newY);
                        }
                        else
                            if (CaretRunOutAtTop != null)
                        {
                            try
                            {
                                CaretRunOutAtTop(_superC, _lastX);
                            }
                            catch (Exception ex)
                            {
                                ExceptionHandler.Instance.ProcessException(ex);
                            }
                            return true;
                        }
                    }
                    break;
                case Keys.Down:
                    ACKill();
                    if (CaretRunOutAtBottom != null && UpDownLeaves && e.Shift)
                    {
                        try
                        {
                            CaretRunOutAtBottom(_superC, _lastX);
                        }
                        catch (Exception ex)
                        {
                            ExceptionHandler.Instance.ProcessException(ex);
                        }
                        return true;
                    }
                    if (e.Alt || e.Control)
                        return false;
                    // Shift+Down that would leave the text selects to the end, mirroring Up.
                    newPos = _ChangeXY(CHXYDown, out newX, out newY, out runout);
                    if (runout)
                    {
                        if (e.Shift && _InsPos != _ContentSize)
                        {
                            newPos = _ChangePos(CHPosLast, out newX, out newY);
                        }
                        else
                            if (CaretRunOutAtBottom != null)
                        {
                            try
                            {
                                CaretRunOutAtBottom(_superC, _lastX);
                            }
                            catch (Exception ex)
                            {
                                ExceptionHandler.Instance.ProcessException(ex);
                            }
                            return true;
                        }
                    }
                    break;
                #endregion
                #region pgupdown
                case Keys.PageUp:
                    ACKill();
                    // Only Ctrl+PageUp is handled, moving to the start; plain PageUp is left to
                    // others.
                    if (e.Control)
                        newPos = _ChangePos(CHPosFirst, out newX, out newY);
                    else
                        return false;
                    break;
                case Keys.PageDown:
                    ACKill();
                    if (e.Control)
                        newPos = _ChangePos(CHPosLast, out newX, out newY);
                    else
                        return false;
                    break;
                #endregion
                #region homeend
                case Keys.Home:
                    ACKill();
                    newPos = _ChangePos(CHPosHome, out newX, out newY);
                    break;
                case Keys.End:
                    ACKill();
                    newPos = _ChangePos(CHPosEnd, out newX, out newY);
                    break;
                #endregion
                #region default
                default:
                    return false;
                #endregion
            }
            #endregion specific_methods_calls
            #region common_after
            // Shift keeps the anchor and moves only the caret end of the selection.
            if (e.Shift)
            {
                _MoveSelection(newPos);
                _SetCaretPos(newX, newY);
            }
            else
            {
                SetCaret(newPos, newX, newY);
            }
            // Moving the caret closes the current undo run, so the next typing starts a new item.
            _BreakAccumulation();
            #endregion common_after
            return true;
        }

        private bool _GridNavigation(KeyEventArgs e)
        {
            bool res = false;
            if (GridNavigationKey != null)
                try
                {
                    res = GridNavigationKey(e, true);
                    if (res)
                    {
                        // Autocomplete is closed only when the grid takes the key.
                        ACKill();
                        res = GridNavigationKey(e, false);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Instance.ProcessException(ex);
                }
            return res;
        }

        private bool _ControlNum(KeyEventArgs e)
        {
            if (InsertionShortcut == null)
                return false;
            // Ctrl+Alt combinations are left alone.
            bool shortcutP = e.Control && e.Alt;
            if (shortcutP)
                return false;
            bool shortcut0P = e.Control && !e.Alt;
            if (shortcut0P)
                if ((e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) || (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9))
                {
                    // Ctrl+0 sends 10 and Ctrl+Shift+0 sends 20.
                    if (e.KeyCode == Keys.D0 || e.KeyCode == Keys.NumPad0)
                    {
                        if (e.Shift)
                        {
                            try
                            {
                                InsertionShortcut(20);
                            }
                            catch (Exception ex)
                            {
                                ExceptionHandler.Instance.ProcessException(ex);
                            }
                            return true;
                        }
                        try
                        {
                            InsertionShortcut(10);
                        }
                        catch (Exception ex)
                        {
                            ExceptionHandler.Instance.ProcessException(ex);
                        }
                        return true;
                    }
                    int nn = -1;
                    // Example: Ctrl+Shift+3 on the main row or the keypad sends 13.
                    if (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad9)
                        nn = (int)e.KeyCode - (int)Keys.NumPad0;
                    else
                        nn = (int)e.KeyCode - (int)Keys.D0;
                    if (e.Shift)
                        nn += 10;
                    try
                    {
                        InsertionShortcut(nn);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Instance.ProcessException(ex);
                    }
                    ACKill();
                    return true;
                }
            return false;
        }
        #endregion
    }
}
