/*
 * Wraps a WinForms RichTextBox as an edit box whose behaviour lives in an EditBoxCore, which the
 * constructor builds and hands this control. Nearly every property, method and event here passes
 * straight through to that core. The paint, focus, drag and window-message overrides also send
 * their work to the core, so the core decides what the base control ever sees. The control
 * registers itself as an application message filter for its whole lifetime and removes itself in
 * Dispose. A few members drive the base control directly instead: they set exact line spacing
 * through a native paragraph-format message and use the control as a shadow that maps pixel points
 * to character indexes, with the core's shadow flag raised around each such call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Bridarix.EditBox
{
	/// <summary>
	/// The debugger shows the core's current segment text through the private ddt property instead
	/// of the control's usual summary.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay( "{ddt}" )]
	internal class EditBoxR : RichTextBox, IMessageFilter, IEditBoxTest, IEditBox, IDisposable, IEditSpellingSink, MouseSB.ISB
	{
		#region Construction
		/// <summary>
		/// The filter and paint styles are set up before _core exists, so the core receives an
		/// already styled control. Members that can run before the last line assigns _core, such as
		/// WndProc and the BackColor setter, check it for null.
		/// </summary>
		public EditBoxR( Bridarix.Utils.Language language )
		{
			// From here on PreFilterMessage sees each message of the thread's message loop before
			// dispatch, not only messages for this control, until Dispose removes the filter.
			Application.AddMessageFilter( this );
			BorderStyle = BorderStyle.None;
			// UserPaint with AllPaintingInWmPaint makes the control draw itself through OnPaint,
			// which hands the work to the core. OptimizedDoubleBuffer renders into an off-screen
			// buffer first.
			SetStyle( ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true );
			this.ImeMode = ImeMode.Inherit;
			_core = new EditBoxCore( this, language );
		}
		#endregion
		#region internals
		[System.Diagnostics.DebuggerBrowsable( System.Diagnostics.DebuggerBrowsableState.Never )]
		internal EditBoxCore _core;
		/// <summary>
		/// Set only at the end of Dispose, so a second Dispose call returns at once without
		/// touching the filter or the core again.
		/// </summary>
		bool _disposed;
		/// <summary>
		/// Used only by the debugger display; it reads through Segment, so it reflects whatever
		/// segment the core currently holds.
		/// </summary>
		private string ddt => Segment.Text.ToString();
		#endregion
		#region IEditBoxTest & EditBoxR.Methods
		public bool Test {
			get => _core.Test; 
			set => _core.Test = value; 
		}
		public int VPos {
			get => _core.VPos;
			set => _core.VPos = value; 
		}
		public EditBoxOptions Options => _core.Options; 
		public void SetOption( string name, bool value ) { _core.SetOption( name, value ); } 
		/// <summary>
		/// Like the other set-only properties here, the value is pushed into the core and cannot be
		/// read back through this wrapper.
		/// </summary>
		public ITextProvider TextProvider { set { _core.TextProvider = value; } }
		public IAppearanceOptions AppearanceOptions { set { _core.AppearanceOptions = value; } }
		public MemoQ.CoreStructures.IGraphicsProvider GraphicsProvider { set { _core.GraphicsProvider = value; } }
		#endregion
		/// <summary>
		/// The add and remove accessors subscribe directly on the core's event of the same name, so
		/// the core stores and raises the handlers, and unsubscribing must also go through here or
		/// the core.
		/// </summary>
		public event ItemSizeChangedHandler ItemSizeChanged 
		{
			add { _core.ItemSizeChanged += value; }
			remove { _core.ItemSizeChanged -= value; }
		}
		public bool ExternalItemSizeRequest { set { _core.ExternalItemSizeRequest = value; } }
		public event KeyPressedHandler KeyPressed 
		{
			add { _core.KeyPressed += value; }
			remove { _core.KeyPressed -= value; }
		}
		public event KeySoundHandler KeySound 
		{
			add { _core.KeySound += value; }
			remove { _core.KeySound -= value; }
		}
		public event MouseDoubleClickHandler MouseDoubleClick 
		{
			add { _core.MouseDoubleClick += value; }
			remove { _core.MouseDoubleClick -= value; }
		}
		/// <summary>
		/// The language treats this declaration as hiding the inherited MouseClick. Code holding an
		/// EditBoxR reaches the core's event, while code holding a plain Control reference reaches
		/// the base one.
		/// </summary>
		public event MouseClickHandler MouseClick 
		{
			add { _core.MouseClick += value; }
			remove { _core.MouseClick -= value; }
		}
		public event CaretRunOutAtTopHandler CaretRunOutAtTop 
		{
			add { _core.CaretRunOutAtTop += value; }
			remove { _core.CaretRunOutAtTop -= value; }
		}
		public event CaretRunOutAtBottomHandler CaretRunOutAtBottom 
		{
			add { _core.CaretRunOutAtBottom += value; }
			remove { _core.CaretRunOutAtBottom -= value; }
		}
		public event TabPressedHandler TabPressed 
		{
			add { _core.TabPressed += value; }
			remove { _core.TabPressed -= value; }
		}
		/// <summary>
		/// The same hiding applies to Paint: through an EditBoxR reference handlers go to the core.
		/// Because OnPaint below does not call the base, the inherited Paint event is not raised
		/// from that override.
		/// </summary>
		public event PaintEventHandler Paint 
		{
			add { _core.Paint += value; }
			remove { _core.Paint -= value; }
		}
		public event InsertionShortcutPressedHandler InsertionShortcut 
		{
			add { _core.InsertionShortcut += value; }
			remove { _core.InsertionShortcut -= value; }
		}
		public event GridNavigationKeyHandler GridNavigationKey 
		{
			add { _core.GridNavigationKey += value; }
			remove { _core.GridNavigationKey -= value; }
		}
		public event MouseSB.DragDropHandler DragDropH 
		{
			add { _core.DragDropH += value; }
			remove { _core.DragDropH -= value; }
		}
		public event MouseSB.DragOverHandler DragOverH 
		{
			add { _core.DragOverH += value; }
			remove { _core.DragOverH -= value; }
		}
		public event FormatDisplayHandler PosFormatChanged 
		{
			add { _core.PosFormatChanged += value; }
			remove { _core.PosFormatChanged -= value; }
		}
		public event HLCursorIXDelegate HLCursorIXGetter 
		{
			add { _core.HLCursorIXGetter += value; }
			remove { _core.HLCursorIXGetter -= value; }
		}
		public event HLMarkupDelegate HLMarkupGetter 
		{
			add { _core.HLMarkupGetter += value; }
			remove { _core.HLMarkupGetter -= value; }
		}
		public event HiddenCursorDelegate HiddenCursorPropHandler 
		{
			add { _core.HiddenCursorPropHandler += value; }
			remove { _core.HiddenCursorPropHandler -= value; }
		}
		public event TagInsModeDelegate TagInsModeGetter 
		{
			add { _core.TagInsModeGetter += value; }
			remove { _core.TagInsModeGetter -= value; }
		}
		public event TagInsertedOrRemovedDelegate TagInsertedOrRemoved 
		{
			add { _core.TagInsertedOrRemoved += value; }
			remove { _core.TagInsertedOrRemoved -= value; }
		}
		public event HLTooltipsForMarkedTextDelegate HLTooltipsForMarkedTextGetter 
		{
			add { _core.HLTooltipsForMarkedTextGetter += value; }
			remove { _core.HLTooltipsForMarkedTextGetter -= value; }
		}
		public event SelectionChangedHandler SelectionChanged 
		{
			add { _core.SelectionChanged += value; }
			remove { _core.SelectionChanged -= value; }
		}
		public event UndoRedoNotifier UndoRedoChanged 
		{
			add { _core.UndoRedoChanged += value; }
			remove { _core.UndoRedoChanged -= value; }
		}
		public event SignalHighlightDoubleClickHandler SignalHighlightDoubleClick { add { _core.SignalHighlightDoubleClick += value; } remove { _core.SignalHighlightDoubleClick -= value; } }
		public event SpellingCompleteDelegate SpellingComplete { add { _core.SpellingComplete += value; } remove { _core.SpellingComplete -= value; } }
		public event TagTextHandler TagText { add { _core.TagText += value; } remove { _core.TagText -= value; } }
		public event GetInsertTagsHandler GetInsertTags { add { _core.GetInsertTags += value; } remove { _core.GetInsertTags -= value; } }
		public void SetFocus() 
		{
			_core.SetFocus();
		}
		/// <summary>
		/// Layout goes through the core rather than through the base control's Size, so the core
		/// decides the final height from the width and minimum given.
		/// </summary>
		public void SetSize( int width, int minHeight ) 
		{
			_core.SetSize( width, minHeight );
		}
		public int LineHeight => _core.LineHeight;
		public int MaxHeight {
			get => _core.MaxHeight;
			set => _core.MaxHeight = value;
		}
		public int TextHeight( int width, int maxHeight )
		{
			return _core.TextHeight( width, maxHeight );
		}
		public bool HandleWheel( MouseEventArgs e )
		{
			return _core.HandleWheel( e );
		}
		public void SimulateClick( int xp, int yp )
		{
			_core.SimulateClick( xp, yp );
		}
		public EditBoxColors BGColor { get => _core.BGColor; set => _core.BGColor = value; }
		public int YBorder {
			get => _core.YBorder;
			set => _core.YBorder = value;
		}
		public int XBorder {
			get => _core.XBorder; 
			set => _core.XBorder = value; 
		}
		public bool DoubleClickEnabled { get => _core.DoubleClickEnabled; set => _core.DoubleClickEnabled = value; }
		#region IMessageFilter Members
		/// <summary>
		/// Because the filter is application-wide, the core sees messages meant for other windows
		/// too. Returning true removes the message from the loop so no control gets it; false lets
		/// dispatch continue.
		/// </summary>
		public bool PreFilterMessage( ref Message m )
		{
			return _core.PreFilterMessage( ref m );
		}
		/// <summary>
		/// The event args are passed by ref, so any replacement the core makes is seen by the
		/// caller.
		/// </summary>
		public bool OnMouseMsg( object sender, ref MouseEventArgs e, MouseSB.Msg m, bool sink )
		{
			return _core.OnMouseMsg( sender, ref e, m, sink );
		}
		public bool OnMouseLeft( object sender )
		{
			return _core.OnMouseLeft( sender );
		}
		public MouseSB.SBH SBH => _core.SBH;
		#endregion
		#region Text Content Methods
		public void CopyToClipBoard( bool cut ) { _core.CopyToClipBoard( cut ); }
		public bool CanPasteFromClipboard => _core.CanPasteFromClipboard;
		public void PasteFromClipBoard( bool purgeSpecialChars ) { _core.PasteFromClipBoard( purgeSpecialChars ); }
		public bool RTL => _core.RTL;
		public bool ReadOnly { get => _core.ReadOnly; set => _core.ReadOnly = value; }
		public bool HasSelection => _core.HasSelection;
		public void InsertChar( char c ) { _core.InsertChar( c ); }
		public void Replace( int start, int end, string s ) { _core.Replace( start, end, s ); } 
		public void Replace( int start, int end, EditContent toInsert) { _core.Replace( start, end, toInsert ); } 
		public void ReplaceSel( string s ) { _core.ReplaceSel( s ); }
		public void ReplaceSel( EditContent toInsert ) { _core.ReplaceSel( toInsert ); }
		public void ReplaceAll( EditContent toInsert, bool caretAtStart ) { _core.ReplaceAll( toInsert, caretAtStart ); }
		public void RevertToBase( EditContent content ) { _core.RevertToBase( content ); }
		public bool ApplyFormatting( Uniscribe.Attr newAttr ) { return _core.ApplyFormatting( newAttr ); }
		#endregion
		#region Caret Methods
		public int SelStart => _core.SelStart;
		public int SelEnd => _core.SelEnd;
		public int InsPos => _core.InsPos;
		public int SegmentPos( int pos ) { return _core.SegmentPos( pos ); }
		public bool IsFirstCapitalized => _core.IsFirstCapitalized;
		public void ToggleCase() { _core.ToggleCase(); }
		#endregion
		#region Segment Methods
		public bool Empty => _core.Empty;
		public int ContentSize => _core.ContentSize;
		public EditContent Content => _core.Content;
		public EditContent SelectedContent => _core.SelectedContent;
		/// <summary>
		/// Both flags default to false, so a plain call passes only the content and its direction.
		/// </summary>
		public void SetContent( EditContent content, bool RTL, bool includesSpellingFlags = false, bool grammarIngnoreOnce = false ) { _core.SetContent( content, RTL, includesSpellingFlags, grammarIngnoreOnce ); }
		public MemoQ.CoreStructures.Segment Segment => _core.Segment;
		public bool Dirty
		{
			get => _core.Dirty;
			set => _core.Dirty = value;
		}
		/// <summary>
		/// Selection state is kept by the core. In this class only setLineHeight and
		/// SetShadowCaretPos select on the base RichTextBox directly.
		/// </summary>
		public void SetSelection( int start, int end ) { _core.SetSelection( start, end ); }
		public void ClearSelection() { _core.ClearSelection(); }
		public void SelectAllText() { _core.SelectAllText(); }
		public bool Truncated
		{
			get => _core.Truncated;
			set => _core.Truncated = value;
		}
		public bool TrackChanges
		{
			get => _core.TrackChanges;
			set => _core.TrackChanges = value;
		}
		public void SetTrackingBase( EditContent content, bool adjustToWords ) { _core.SetTrackingBase( content, adjustToWords ); }
		public void SetCaret( int pos ) { _core.SetCaret( pos ); }
		public bool UpDownLeaves {
			get => _core.UpDownLeaves;
			set => _core.UpDownLeaves = value;
		}
		public global::EditBox.IAutoCorrectEnvironment AutoCorrectEnvironment { set { _core.AutoCorrectEnvironment = value; } }
		#endregion
		#region Spelling methods
		public bool HasSpellingProvider => _core.HasSpellingProvider;
		public void SpellcheckRemainingItems() { _core.SpellcheckRemainingItems(); }
		public bool AllItemsSpellChecked => _core.AllItemsSpellChecked;
		public MemoQ.CoreStructures.RowDecorations.CachedSpellingError SpellingErrorInPos( Point screenPos, out string word, ref Rectangle boundary ) { return _core.SpellingErrorInPos( screenPos, out word, ref boundary ); }
		public MemoQ.CoreStructures.RowDecorations.CachedSpellingError GrammarErrorInPos( Point screenPos, ref Rectangle boundary ) { return _core.GrammarErrorInPos( screenPos, ref boundary ); }
		public MemoQ.CoreStructures.RowDecorations.CachedSpellingError[] SpellingErrors
		{
			get => _core.SpellingErrors;
			set => _core.SpellingErrors = value;
		}
		public void SendForGrammar( bool includesSpelling ) { _core.SendForGrammar( includesSpelling ); }
		public void ResultsReady( SpellingResult[] results, GrammarResult grammarResult ) { _core.ResultsReady( results, grammarResult ); }
		public IEditSpellingProvider SpellingProvider
		{
			get => _core.SpellingProvider;
			set => _core.SpellingProvider = value;
		}
		#endregion
		#region Highlight methods
		public int[] EnabledSignalHighlightDoubleClick
		{
			get => _core.EnabledSignalHighlightDoubleClick;
			set => _core.EnabledSignalHighlightDoubleClick = value;
		}
		public bool RemoveHL( object key ) { return _core.RemoveHL( key ); }
		public bool ReplaceHLGuid( Guid oldKey, Guid newKey, int newType, string newText ) { return _core.ReplaceHLGuid( oldKey, newKey, newType, newText ); }
		public void AppendHLList( HLObject[] value ) { _core.AppendHLList( value ); }
		public void SetGrHL( Bridarix.Utils.Pair<uint, List<string>>[] value ) { _core.SetGrHL( value ); }
		public string[] GrHLList( Point screenPos ) { return _core.GrHLList( screenPos ); }
		public HLObject[] HLList
		{
			get => _core.HLList;
			set => _core.HLList = value;
		}
		public HLObject[] AddHLToSelection( HLObject toAdd ) { return _core.AddHLToSelection( toAdd ); }
		public Guid TopMostCommentGuidAtPos( Point screenPos ) { return _core.TopMostCommentGuidAtPos( screenPos ); }
		#endregion
		#region Undo/Redo
		/// <summary>
		/// Each of Undo and Redo takes either a single item or a list, and both forms are handed to
		/// the core unchanged.
		/// </summary>
		public void Undo( IUndoRedo urItem ) { _core.Undo( urItem ); }
		public void Undo( List<IUndoRedo> urItems ) { _core.Undo( urItems ); }
		public void Redo( IUndoRedo urItem ) { _core.Redo( urItem ); }
		public void Redo( List<IUndoRedo> urItems ) { _core.Redo( urItems ); }
		#endregion
		public bool Overwrite { 
			get => _core.Overwrite;
			set => _core.Overwrite = value; 
		}
		public Rectangle SelectionRectangle() { return _core.SelectionRectangle(); }
		#region AutoComplete
		public IAutoCompleteSource AutoCompleteSource
		{
			set => _core.AutoCompleteSource = value;
			get => _core.AutoCompleteSource;
		}
		public void ACKill() { _core.ACKill(); }
		#endregion
		#region Recycle
		public void Recycle() { _core.Recycle(); }
		#endregion
		#region measuring
		public Meter MDraw { get => _core.MDraw; set => _core.MDraw = value; }
		public Meter MPaint { get => _core.MPaint; set => _core.MPaint = value; }
		public Meter MAnalyse { get => _core.MAnalyse; set => _core.MAnalyse = value; }
		#endregion
		#region Caret Methods
		public void CaretNextChar() { _core.CaretNextChar(); }
		public void CaretPrevChar() { _core.CaretPrevChar(); }
		public void CaretNextWord() { _core.CaretNextWord(); }
		public void CaretPrevWord() { _core.CaretPrevWord(); }
		public void CaretLineDown() { _core.CaretLineDown(); }
		public void CaretLineUp() { _core.CaretLineUp(); }
		public void CaretLineStart() { _core.CaretLineStart(); }
		public void CaretLineEnd() { _core.CaretLineEnd(); }
		public void CaretDocumentStart() { _core.CaretDocumentStart(); }
		public void CaretDocumentEnd() { _core.CaretDocumentEnd(); }
		#endregion
		#region inline tag functions
		public void InsertTag( string name, EbTag.OpeningType open ) { _core.InsertTag( name, open ); }
		public void SetRangeCurly1( int s, int e, bool set ) { _core.SetRangeCurly1( s, e, set ); }
		public void SetRangeCurly2( int s, int e, bool set ) { _core.SetRangeCurly2( s, e, set ); }
		#endregion
		#region Special character handling
		#region Zero-Width space
		public QueryAutoPickHandlerDelegate QueryAutoPickHandler { get => _core.QueryAutoPickHandler; set => _core.QueryAutoPickHandler = value; }
		public void HLAutoPickItem( int effS, int effE ) 
		{
			_core.HLAutoPickItem( effS, effE );
		}
		public void ClearAutoPickItems() 
		{
			_core.ClearAutoPickItems();
		}
		public void ActivateAutoPickItem( int effS, int effE, bool activate ) 
		{
			_core.ActivateAutoPickItem( effS, effE, activate );
		}
		#endregion
		#endregion
		public bool LineEnd => _core.LineEnd;
		public int LastX => _core.LastX;
		public void MoveSelectedWordsRight() => _core.MoveSelectedWordsRight();
		public void MoveSelectedWordsLeft() => _core.MoveSelectedWordsLeft();

		#region overrides
		/// <summary>
		/// The core sees each window message first; when it returns true, the base RichTextBox
		/// never processes that message. Messages that arrive before the constructor assigns _core
		/// skip the core and go straight to the base.
		/// </summary>
		protected override void WndProc( ref Message m )
		{
			if ( _core != null && _core.WndProc( ref m ) ) return;
			base.WndProc( ref m );
		}
		protected override Cursor DefaultCursor => _core.DefaultCursor;
		/// <summary>
		/// The core is disposed and the filter removed only when disposing is true. The base
		/// dispose runs on both paths, and the flag is set last so repeat calls stop at the first
		/// check.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( _disposed ) return;
			if ( disposing )
			{
				// Removing the filter drops the application's reference to this control, so
				// PreFilterMessage is no longer called after disposal.
				Application.RemoveMessageFilter( this );
				_core.Dispose( disposing );
				GC.SuppressFinalize( this );
			}
			base.Dispose( disposing );
			_disposed = true;
		}
		/// <summary>
		/// The base is set first so the native control gets the colour, then the core gets the same
		/// value. Before _core is assigned, only the base is updated.
		/// </summary>
		public override Color BackColor 
		{
			set 
			{
				base.BackColor = value;
				if ( _core != null ) _core.BackColor = value;
			}
		}
		/// <summary>
		/// The base OnPaint is not called, so all drawing is left to the core, in line with the
		/// UserPaint style set in the constructor.
		/// </summary>
		protected override void OnPaint( PaintEventArgs e )
		{
			_core.OnPaint( e );
		}
		/// <summary>
		/// None of the drag overrides call the base, so the control's own DragLeave, DragEnter,
		/// DragOver, DragDrop and QueryContinueDrag events are not raised from them. The core
		/// handles the whole drag-and-drop sequence.
		/// </summary>
		protected override void OnDragLeave( EventArgs e )
		{
			_core.OnDragLeave( e );
		}
		protected override void OnDragEnter( DragEventArgs drgevent )
		{
			_core.OnDragEnter( drgevent );
		}
		protected override void OnDragOver( DragEventArgs drgevent )
		{
			_core.OnDragOver( drgevent );
		}
		protected override void OnDragDrop( DragEventArgs drgevent )
		{
			_core.OnDragDrop( drgevent );
		}
		protected override void OnQueryContinueDrag( QueryContinueDragEventArgs qcdevent )
		{
			_core.OnQueryContinueDrag( qcdevent );
		}
		/// <summary>
		/// The focus overrides also skip the base, so the inherited GotFocus and LostFocus events
		/// are not raised from here.
		/// </summary>
		protected override void OnGotFocus( EventArgs e )
		{
			_core.OnGotFocus( e );
		}
		protected override void OnLostFocus( EventArgs e )
		{
			_core.OnLostFocus( e );
		}
		#endregion
		#region RichTextBox specific stuff
		/// <summary>
		/// The struct is passed by ref, so the marshaller sends a pointer to a native copy as
		/// lParam.
		/// </summary>
		[System.Runtime.InteropServices.DllImport( "user32", CharSet=System.Runtime.InteropServices.CharSet.Auto )]
		private static extern IntPtr SendMessage(System.Runtime.InteropServices.HandleRef hWnd, int msg, int wParam, ref PARAFORMAT2 lParam);
		/// <summary>
		/// PFM_LINESPACING in the mask tells the control to apply only the line-spacing fields.
		/// EM_SETPARAFORMAT applies the format to the paragraphs in the current selection.
		/// </summary>
		const int PFM_LINESPACING = 0x100;
		const int SCF_SELECTION = 0x0001;
		const int EM_SETPARAFORMAT = 0x0447;
		/// <summary>
		/// Field order and Pack = 4 follow the native PARAFORMAT2 layout. Marshal.SizeOf on it
		/// yields the byte count the control expects in cbSize, including the 32 inline tab stops.
		/// </summary>
		[System.Runtime.InteropServices.StructLayout( System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
		private struct PARAFORMAT2
		{
			public const int MAX_TAB_STOPS = 32;
			public int cbSize;
			public int dwMask;
			public short wNumbering;
			public short wReserved;
			public int dxStartIndent;
			public int dxRightIndent;
			public int dxOffset;
			public short wAlignment;
			public short cTabCount;
			[System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=MAX_TAB_STOPS)]
			public int[] rgxTabs;
			public int dySpaceBefore;
			public int dySpaceAfter;
			public int dyLineSpacing;
			public short sStyle;
			public byte bLineSpacingRule;
			public byte bOutlineLevel;
			public short wShadingWeight;
			public short wShadingStyle;
			public short wNumberingStart;
			public short wNumberingStyle;
			public short wNumberingTab;
			public short wBorderSpace;
			public short wBorderWidth;
			public short wBorders;
		}
		/// <summary>
		/// Converts pixels to twips, 1440 per inch, using DpiX of this control's Graphics as the
		/// pixels-per-inch factor. For example, 20 px at 96 DPI gives 20 × 1440 / 96 = 300 twips.
		/// At 110 DPI it gives 261.82, and adding 0.5 before truncation rounds that to 262. The
		/// method then selects all text and sends the format, so every paragraph gets exact
		/// spacing.
		/// </summary>
		void setLineHeight( int lineHeightInPix )
		{
			int lineHeightInTwips = 0;
			using ( Graphics g = CreateGraphics() )
			{
				lineHeightInTwips = (int)(lineHeightInPix * 1440f / g.DpiX + 0.5f);
			}
			PARAFORMAT2 fmt = new PARAFORMAT2();
			// cbSize must hold the marshalled size, or the control cannot tell which format
			// structure it received.
			fmt.cbSize = System.Runtime.InteropServices.Marshal.SizeOf( fmt );
			// Only line spacing is in the mask, so the other fields, left at zero, are ignored by
			// the control.
			fmt.dwMask = EditBoxR.PFM_LINESPACING;
			fmt.dyLineSpacing = lineHeightInTwips;
			fmt.bLineSpacingRule = 4; // exactly what we set before
			// Selecting everything first is needed because the paragraph format applies only to
			// the selection. The selection is left covering all the text afterwards.
			SelectAll();
			SendMessage( new System.Runtime.InteropServices.HandleRef( this, Handle ), EM_SETPARAFORMAT, 0, ref fmt );
		}
		#endregion
		#region additional functions for shadow rich text box
		/// <summary>
		/// Turns the base control into a hit-testing shadow: filler text plus an exact line height,
		/// so its lines line up with the given pixel height. Run this before SetShadowCaretPos,
		/// which hit-tests against this text and spacing.
		/// </summary>
		internal void InitShadow( int lineHeightInPix )
		{
			// The core's shadow flag is raised only around these direct base-control changes and
			// lowered right after them.
			_core._sendToShadowRichText = true;
			// The filler has no newline characters, so it is a single paragraph. That is why one
			// format message over the whole selection sets the spacing for all of it.
			Text = new string( '.', 32768 );
			setLineHeight( lineHeightInPix );
			_core._sendToShadowRichText = false;
		}
		/// <summary>
		/// GetCharIndexFromPosition returns the index of the character nearest the client point,
		/// and Select with length 0 puts the base control's caret there. The same index is returned
		/// to the caller, all while the shadow flag is raised.
		/// </summary>
		internal int SetShadowCaretPos( int x, int y )
		{
			_core._sendToShadowRichText = true;
			int charIndex = GetCharIndexFromPosition( new Point( x, y ) );
			Select( charIndex, 0 );
			_core._sendToShadowRichText = false;
			return charIndex;
		}
		#endregion
	} // class EditBoxR
} // namespace Bridarix.EditBox
