/*
 * Declares the state shared by every part of the editor core. This covers the host control held
 * through three typed references, layout and scroll values, and caret, mouse, drag and IME
 * bookkeeping. It also holds the two highlight lists, the flags that group edits into undo items,
 * and the spelling and autocomplete helpers. The other partial files read and write these fields
 * directly, so each field's meaning comes from how those files use it. Two static chord tables
 * decide which key combinations are swallowed and which insert a fixed character.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Bridarix.Utils;
using MemoQ.CoreStructures;
using System.Drawing;

namespace Bridarix.EditBox
{
    internal partial class EditBoxCore
    {
        #region fields
        #region host
        /// <summary>
        /// Case helper built from the edit language; _SetCaretPos starts a new toggle cycle on
        /// every caret move, and ToggleCase clears that flag after it runs.
        /// </summary>
        private Case _case;
        /// <summary>
        /// The same host object is kept as IEditBox, as a WinForms Control and as EditBoxR; the
        /// last is null when the host is not an EditBoxR.
        /// </summary>
        private IEditBox _super;
        private System.Windows.Forms.Control _superC;
        private EditBoxR _superR;
        private bool _test;
        private bool _disposed;
        private EditBoxOptions _options;
        #endregion

        #region constants
        /// <summary>
        /// Padding in pixels between the client edge and the text; XBorder and YBorder accept only
        /// values above zero and below half the control's width or height.
        /// </summary>
        private int _XBORDER = 5;
        private int _YBORDER = 5;
        #endregion

        #region parameters
        /// <summary>
        /// Set by every edit; setting it true also clears GrammarChecked, and _FullHeight renders
        /// again while it is set.
        /// </summary>
        private bool _dirty;
        private bool _toDraw;
        private VScrollBar _sb;
        /// <summary>
        /// Scroll offset in pixels, kept by the VPos setter between zero and the full text height
        /// minus one page.
        /// </summary>
        private int _vpos;

        /// <summary>
        /// _width and _maxHeight remember the arguments of the last render and _fullHeight its text
        /// height; -1 in _fullHeight forces a new render, and SetContent throws while _maxHeight is
        /// still -1.
        /// </summary>
        private int _width = -1;
        private int _maxHeight = -1;
        private int _minHeight;
        private int _fullHeight = -1;
        #endregion

        #region scroll
        /// <summary>
        /// Carries the scrollbar decision from one render to the next, so _FullHeight first tries
        /// the width it used last time.
        /// </summary>
        private bool _scrollNeeded;
        #endregion

        #region caret
        private Caret _caret;
        private bool _overwrite;
        #endregion

        #region mouse
        private bool _doubleClickEnabled = true;
        /// <summary>
        /// Word range of a double click, -1 when no double-click drag is in progress; MouseMove
        /// extends the selection by whole words from it.
        /// </summary>
        private int _wordSelStart = -1;
        private int _wordSelEnd = -1;
        private MouseSB.SBH _SBH;
        #endregion

        #region keys
        /// <summary>
        /// Pixel column kept by Up and Down so the caret returns to it across short lines; -1 means
        /// take the caret's current x.
        /// </summary>
        private int _lastX = -1;
        private bool _upDownLeaves;
        #endregion

        #region DND
        private bool _doubleClickDown;
        /// <summary>
        /// Passed by reference into the layout's offset and point conversions, which may update it;
        /// left-arrow moves set it true, right-arrow moves and typing set it false.
        /// </summary>
        private bool _lineEnd;
        private bool _pointedRTL;
        #endregion

        #region key handling
        /// <summary>
        /// When set, OnKeyPress drops the next character; OnKeyDown clears it and handled shortcuts
        /// set it again.
        /// </summary>
        private bool _eatKey;
        private DNDHandler _dndContext;
        private TagInsHandler _tagInsHandler;
        #endregion

        #region grapchical infrastructure
        private Bitmap _dbbmp;
        private IGraphicsProvider _gp;
        private int _lineHeight;
        private Uniscribe.UscFonts _uscFonts;
        private Uniscribe.UniscribeData _uscdata;
        #endregion

        #region IME
        /// <summary>
        /// Set only around the replacements made inside _HandleIMEMessages; IME messages arriving
        /// meanwhile are left to the caller.
        /// </summary>
        private bool _inIME;
        private int _IMEStart = -1;
        private int _IMEEnd = -1;
        /// <summary>
        /// Static, so all editors share the pointer position recorded when the cursor was hidden.
        /// </summary>
        private static System.Drawing.Point lastVisibleCursorPos;
        private bool hiddenCursor;
        #endregion

        #region elements
        private string _actualURDisplayText;
        private ToolTip _hltt;
        /// <summary>
        /// One entry per character in tracked positions, kept aligned with the text by _Replace,
        /// Undo and Redo.
        /// </summary>
        private List<HLObject> _HL = new List<HLObject>();
        private List<HLObject> _grHL = new List<HLObject>();
        #endregion

        #region URs
        System.Text.StringBuilder _accumulated = new System.Text.StringBuilder();
        /// <summary>
        /// Becomes the Mark of the next undo item and is reset once that item is sent.
        /// </summary>
        private bool _actualURMark;
        private bool _delAccumulated;
        private bool _keyAccumulated;
        private bool _IMEComposed;
        private bool _IMEResWritten;
        #endregion

        #region UR events
        private int lastHLStart = -1;
        private List<HLObject> lastOldHLs;
        private List<HLObject> lastNewHLs;
        /// <summary>
        /// Undo items held back while an autocomplete sequence is still open.
        /// </summary>
        private List<IUndoRedo> acUrItems = new List<IUndoRedo>();
        private AutoComplete.URBehavior urBehavior = AutoComplete.URBehavior.none;
        #endregion
        #region tracking changes
        bool _truncated;

        private bool _trackChanges;
        #endregion
        /// <summary>
        /// Set while ACKill runs so RaisePosFormatChanged stays silent.
        /// </summary>
        private bool blockNotifications = false;
        private SuspendUpdateHandler suspendHandler = new SuspendUpdateHandler();
        #region meters
        private Meter _MDraw;
        private Meter _MPaint;
        private Meter _MAnalyse;
        #endregion

        /// <summary>
        /// Set by a key down of Ctrl alone; the matching key up then toggles autopick.
        /// </summary>
        private bool controlPressed;
        private bool dragdropJustFinished;

        private global::EditBox.IAutoCorrectEnvironment _autoCorrectEnvironment;

        #region spelling
        private IEditSpellingProvider _spellingProvider;
        private bool _includesSpellingFlags;
        private uint _grammarID = 0;
        private bool _grammarChecked;
        private bool _grammarIgnoreOnce;
        /// <summary>
        /// Static, so grammar request ids are distinct across all editors.
        /// </summary>
        private static uint _nextGrammarID = 0;
        #endregion

        #region autocomplete
        private AutoComplete _AC;
        #endregion autocomplete

        #region for EditBoxUR
        private bool _inComposition = false;
        internal bool _sendToShadowRichText = false;
        #endregion for EditBoxUR
        #endregion fields

        #region chords
        private static chord[] _forbiddenChords = new chord[]{
            new chord(Keys.Space | Keys.Control)
        };
        /// <summary>
        /// The OemMinus rows are the main-keyboard minus key and the Subtract rows are the keypad
        /// minus. A true third argument limits a chord to test mode.
        /// </summary>
        private static chord[] _specChords = new chord[]{
            new chord(Keys.Space|Keys.Shift|Keys.Control, '\u00a0'),
            new chord(Keys.OemMinus | Keys. Control, '–'),
            new chord(Keys.OemMinus | Keys. Control| Keys.Alt, '—'),
            new chord(Keys.OemMinus | Keys. Shift| Keys.Control, '‑'),
            new chord(Keys.Subtract | Keys. Control , '–'),
            new chord(Keys.Subtract | Keys. Control|Keys.Alt, '—'),
            new chord(Keys.Subtract | Keys. Shift|Keys.Control, '‑'),
            new chord(Keys.L | Keys.Shift | Keys.Control,'\u200E',true),
            new chord(Keys.R | Keys.Shift | Keys.Control,'\u200F',true)
        };
        #endregion
    }
}
