/*
 * Holds one run of edit-box text as a list of Uniscribe items and provides analysis, selection,
 * caret movement, layout, painting, editing with undo and tracked changes, and spell-check queuing
 * on it. _BuildMergedItemList splits the text into items in logical order, and each item's Pos
 * equals the summed Len of the items before it. Edits go through Replace, which re-analyzes a
 * widened window around the change in a temporary instance and splices the resulting items in with
 * _ReplaceItems. Render or RenderACList must run before coordinate lookups and painting. They
 * shape the items, assign X/Y and line numbers, and build the visual-to-logical map that
 * _VisualItem, XYToOffset and the paint passes read. Spell checking moves item IDs from a
 * to-analyze queue into a wait-for-caret or wait-for-result queue, and out again as results
 * arrive.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Text.RegularExpressions;

using Bridarix.EditBox;
using Bridarix.Utils;

namespace Uniscribe
{
	/// <summary>
	/// Dispose releases the fonts, every item and the ellipsis bitmap. The finalizer path only sets
	/// the disposed flag, so those resources are released only through an explicit Dispose call.
	/// </summary>
	class UniscribeData: IDisposable
	{
		#region Declarations
		/// <summary>
		/// Receives batches of (item ID, item text); findings come back through
		/// ProcessSpellingResults matched by the same ID.
		/// </summary>
		public delegate bool AnalyzeSpellingDelegate(SpellingItem[] items);
		private bool _disposed = false;

		/// <summary>
		/// When set, analysis also classifies ambivalent symbols as CJK, not only characters that
		/// CJK.IsCJK accepts.
		/// </summary>
		private bool _CJK;
		/// <summary>
		/// Paragraph direction, taken from the parity of the constructor's BIDI level: 1 gives RTL,
		/// while 0 or 2 give LTR.
		/// </summary>
		private bool _gRTL;

		/// <summary>
		/// Passed by ref to every ScriptItemize call; _ss carries the base embedding level set in
		/// the constructor.
		/// </summary>
		private ScriptControl _sc;
		private ScriptState _ss;
		/// <summary>
		/// Analysis of a lone space, used for tab and carriage-return items so they are not shaped
		/// with the script of surrounding text.
		/// </summary>
		private ScriptAnalysis _ctrlSA;

		private EditBoxOptions _options = null;
		private UscFonts _uscFonts = null;

		/// <summary>
		/// Spelling queues keyed by item ID: items not yet sent, items held back because the caret
		/// touches them, and items sent and awaiting a result. Reinserting an ID overwrites it
		/// rather than duplicating it.
		/// </summary>
		private Dictionary<int, Item> _toBeAnalyzed;
		private Dictionary<int, Item> _waitForCaret;
		private Dictionary<int, Item> _waitForResult;

		/// <summary>
		/// Selection anchor (_sBase) and caret (_sInsertion) in content positions. Either may be
		/// the larger one, so consumers sort them before use.
		/// </summary>
		private int _sBase;
		private int _sInsertion;
		/// <summary>
		/// Layout rectangle recorded by the last Render/RenderACList call; later read by coordinate
		/// mapping, dragging and the ellipsis check in painting.
		/// </summary>
		Rectangle _bounds;
		/// <summary>
		/// Rebuilt on every background paint from what the items report for the selection;
		/// SelectionRectangle returns it.
		/// </summary>
		Rectangle _selEmbedRect;

		private int _lineHeight;
		/// <summary>
		/// Number of visual items the paint passes walk; items at or beyond this visual index are
		/// not painted.
		/// </summary>
		private int _firstItemNotToShow;

		/// <summary>
		/// Ellipsis image drawn where text is truncated; null when truncation is off, which also
		/// disables truncation in Render.
		/// </summary>
		private Bitmap _bmpTrunc;

		private List<Item> _itemList;	// logical
		/// <summary>
		/// Filled by Render/RenderACList line by line: entry v is the logical index of the item
		/// shown at visual index v.
		/// </summary>
		private List<int> _visualToLogicalList;

		public delegate void PosFormatChanged();
		public delegate void UndoRedoNotifier(EditItem urItem);
		public delegate void SelectionChanged();
		public delegate void SpellingCompleteDelegate();

		/// <summary>
		/// Optional callbacks; each raise site checks for null first.
		/// </summary>
		public PosFormatChanged RaisePosFormatChanged;
		public UndoRedoNotifier RaiseUndoRedoChanged;
		public SelectionChanged RaiseSelectionChanged;
		public AnalyzeSpellingDelegate AnalyzeSpelling;
		public SpellingCompleteDelegate RaiseSpellingComplete;
		#endregion

		#region Destructor/Alloc
		/// <summary>
		/// Order matters here. The script state must be filled before _InitCtrlAnalysis, which
		/// itemizes with it. The control analysis must exist before _UniscribeAnalyze, which uses
		/// it for tab/CR items. SetSelection runs last so the selection flags and the font key in
		/// the options reflect the new items.
		/// </summary>
		public UniscribeData(string content, Attr[] attrs, InlineObject[] tags, UscFonts fonts, byte BIDI, bool CJK, EditBoxOptions options)
		{
			_toBeAnalyzed = new Dictionary<int,Item>();
			_waitForCaret = new Dictionary<int,Item>();
			_waitForResult = new Dictionary<int,Item>();
			_options = options;
			_uscFonts = fonts;
			_lineHeight = _uscFonts[Attr.Default.fontKey].LineHeight();
			_itemList = new List<Item>();
			_visualToLogicalList = new List<int>();
			_CJK = CJK;
			// Odd embedding levels are right-to-left, e.g. BIDI 1 → RTL, BIDI 2 → LTR.
			_gRTL = (BIDI % 2 == 1);
			
			_ss.field1 = 0;
			_ss.uBIDILevel = BIDI;
			// Arabic digit context follows the paragraph direction, and zero-width glyphs are
			// displayed during itemization.
			_ss.fArabicNumContext = _gRTL;
			_ss.fDisplayZWG = true;
			_sc.field1 = 0;

			_InitCtrlAnalysis();
			_UniscribeAnalyze(content, attrs, tags);

			SetSelection(0, 0);
		}

		~UniscribeData()
		{
			dispose(false);
		}


		public void Dispose()
		{
			dispose(true);
		}

		/// <summary>
		/// Guarded by _disposed, so a second call does nothing. The managed cleanup runs only when
		/// called from Dispose, and finalization is then suppressed.
		/// </summary>
		protected virtual void dispose(bool disposing)
		{
			if (_disposed) return;
			if (disposing) {
				// Passing false only disposes the existing ellipsis bitmap and leaves none.
				CreateTruncBmp(false);
				if (_uscFonts != null) {
					_uscFonts.Dispose();
				}
				foreach (Item I in _itemList) {
					I.Dispose();
				}
				GC.SuppressFinalize(this);
			}
			_disposed = true;
		}

		public void NotifyAboutFormat()
		{
			if (RaisePosFormatChanged != null)
				RaisePosFormatChanged();
		}

		public void NotifyAboutSelectionChanged()
		{
			if (RaiseSelectionChanged != null)
				RaiseSelectionChanged();
		}
		#endregion

		#region Basic props
		/// <summary>
		/// Rebuilds all items with a new font set. Text, per-character attributes and tags are
		/// collected from the current items in logical order and re-analyzed, and the selection is
		/// reset to 0.
		/// </summary>
		public void Reload(UscFonts fonts)
		{
			if (_uscFonts != null) {
				_uscFonts.Dispose();
			}
			_uscFonts = fonts;
			// Line height always comes from the default font key, whatever fonts the characters
			// use.
			_lineHeight = fonts[Attr.Default.fontKey].LineHeight();
			List<InlineObject> tags = new List<InlineObject>();
			List<Attr> attrs = new List<Attr>();
			StringBuilder buffer = new StringBuilder();
			foreach (Item item in _itemList) {
				if (item.IsTag) {
					tags.Add(item.ItemTag);
				}
				buffer.Append(item.Text);
				attrs.AddRange(item.AttrList());
			}
			// _UniscribeAnalyze appends to _itemList, so the list must be cleared first or the
			// content would be doubled.
			_itemList.Clear();
			_UniscribeAnalyze(buffer.ToString(), attrs.ToArray(), tags.ToArray());
			SetSelection(0, 0);
		}

		public int LineHeight { get { return _lineHeight; } }
		public bool RTL { get { return _gRTL; } }
		public bool LTR { get { return !_gRTL; } }

		public bool Empty { get { return 0==_itemList.Count; } }

		/// <summary>
		/// Because items are contiguous, the end of the last logical item is the content length,
		/// e.g. last item Pos 40 Len 3 → 43.
		/// </summary>
		public int ContentSize
		{
			get
			{
				if (0 == _itemList.Count) {
					return 0;
				}
				Item I = _LogicalItem(_itemList.Count-1);
				return I.Pos + I.Len;
			}
		}

		public int InsPos() { return _sInsertion; }

		public int SelBase() { return _sBase; }

		public bool HasSelection() { return _sBase != _sInsertion; }

		/// <summary>
		/// Cleared by every SetSelection call, so it holds only until the selection next changes.
		/// </summary>
		internal bool WordSelected
		{
			get;
			set;
		}
		#endregion
		
		#region Markup and selection
		/// <summary>
		/// Clamps both ends to [0, ContentSize], stores them unsorted, pushes sorted selection
		/// flags into every item and updates the option font key. It returns whether a visible
		/// selection appeared, changed or vanished.
		/// </summary>
		internal bool SetSelection(int s1, int s2)
		{
			WordSelected = false;

			// norm
			if (s1 < 0) s1 = 0;
			if (s1 > ContentSize) s1 = ContentSize;
			if (s2 < 0) s2 = 0;
			if (s2 > ContentSize) s2 = ContentSize;

			// posChanged is true if either end moved. selectionChanged also requires a non-empty
			// range before or after, e.g. caret 5 → caret 7 moves the position but reports no
			// selection change.
			bool posChanged = (_sBase!=s1 || _sInsertion!=s2);
			bool selectionChanged = posChanged && (_sBase!=_sInsertion || s1!=s2);

			_sBase = s1;
			_sInsertion = s2;
			_UniscribeApplySelection();
			_SetSelectionFormatStatus();
			if (posChanged) {
				NotifyAboutFormat();
				// Moving the caret can release items held back from spelling because the caret was
				// inside them.
				CheckCaretInterference(_sInsertion);
			}
			if (selectionChanged) {
				NotifyAboutSelectionChanged();
			}
			return selectionChanged;
		}

		/// <summary>
		/// Same clamping and anchor/caret update as SetSelection, but the sorted range is applied
		/// as highlight `type` on every item. No selection, format or notification work is done.
		/// </summary>
		internal bool SetHLMarkup(int s1, int s2, int type)
		{
			// norm
			if (s1 < 0) s1 = 0;
			if (s1 > ContentSize) s1 = ContentSize;
			if (s2 < 0) s2 = 0;
			if (s2 > ContentSize) s2 = ContentSize;

			bool posChanged = (_sBase != s1 || _sInsertion != s2);
			bool selectionChanged = posChanged && (_sBase != _sInsertion || s1 != s2);

			_sBase = s1;
			_sInsertion = s2;

			if (s2 < s1) {
				int temp = s2;
				s2 = s1;
				s1 = temp;
			}
			for (int i = 0; i< _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				I.SetHL(type, s1, s2);
			}
			return selectionChanged;
		}

		internal Rectangle SelectionRectangle()
		{
			return _selEmbedRect;
		}

		/// <summary>
		/// Returns pos minus the number of tag items starting before it, and reports that count.
		/// For tags at 2 and 5 and pos 7, both are counted before the item containing 7 is reached,
		/// giving 5 with tagNumToPos 2. A position past the end counts all tags before it.
		/// </summary>
		internal int SegmentPos(int pos, out int tagNumToPos)
		{
			tagNumToPos = 0;
			if (Empty) return 0;
			int tagCounter = 0;
			for (int i = 0; i < _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				if (I.IsTag && I.Pos<pos) {
					++tagCounter;
				}
				if (I.Pos + I.Len > pos) {
					tagNumToPos = tagCounter;
					return pos - tagCounter;
				}
			}
			tagNumToPos = tagCounter;
			return pos - tagCounter;
		}
		#endregion

		/// <summary>
		/// Collects up to len characters ending just before the caret from items overlapping that
		/// window. For caret 10 and len 3 it gives the characters at 7, 8 and 9. Tag items
		/// contribute their item text unchanged.
		/// </summary>
		public string Tail(int len)
		{
			StringBuilder result = new StringBuilder("");
			for (int i = 0; i < _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				if (I.Pos + I.Len >= (InsPos()-len)) {
					if (I.Pos > InsPos()) break;
					for (int k = 0; k < I.Len; k++) {
						if ((I.Pos + k) >= (InsPos()-len) && (I.Pos+k) < InsPos()) {
							result.Append(I.Text[k]);
						}
					}
				}
			}
			return result.ToString();
		}

		#region Get content
		/// <summary>
		/// Returns the characters in the sorted range [s, e), with each tag character replaced by
		/// its tag's display text. Empty content or an empty range gives "".
		/// </summary>
		internal string URDisplaySubString(int s, int e)
		{
			if (Empty) {
				return "";
			}
			if (s==e) {
				return "";
			}
			int temp;
			if (e<s) {
				temp = e;
				e = s;
				s = temp;
			}
			StringBuilder result = new StringBuilder();
			for (int i = 0; i< _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				// Items ending before s are skipped, and the scan stops at the first item starting
				// after e, relying on logical order.
				if (I.Pos+I.Len >= s) {
					if (I.Pos > e) break;
					for (int k = 0; k < I.Len; k++) {
						if (I.Pos+k >= s && I.Pos+k < e) {
							char c = I.Text[k];
							if (I.IsTag) {
								EbTag tag = I.ItemTag as EbTag;
								result.Append(tag.URDisplayText);
							} else {
								result.Append(c);
							}
						}
					}
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// When effective is true, deleted characters are dropped and the remaining inserted flags
		/// cleared, giving the text as it reads with tracked changes accepted.
		/// </summary>
		internal void GetContentFromTo(int s, int e, out StringBuilder str, out List<Attr> attrs, out List<InlineObject> tags, bool effective)
		{
			_GetContentFromTo(s, e, out str, out attrs, out tags);
			if (effective) {
				_RemoveDeleted(ref str, ref attrs, ref tags);
			}
		}

		/// <summary>
		/// Copies the sorted range [s, e) as text, one Attr per character and cloned tags. Output
		/// lists are always non-null, and are empty for empty content or s == e.
		/// </summary>
		private void _GetContentFromTo(int s, int e, out StringBuilder str, out List<Attr> attrs, out List<InlineObject> tags)
		{
			str = new StringBuilder();
			attrs = new List<Attr>();
			tags = new List<InlineObject>();
			if (Empty) {
				return;
			}
			if (s==e) {
				return;
			}
			if (e<s) {
				int temp = e;
				e = s;
				s = temp;
			}
			for (int i = 0; i< _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				if (I.Pos+I.Len >= s) {
					if (I.Pos > e) break;
					for (int k = 0; k < I.Len; k++) {
						if (I.Pos+k >= s && I.Pos+k < e) {
							char c = I.Text[k];
							if (I.IsTag) {
								InlineObject tag = I.ItemTag.Clone() as InlineObject;
								// Tag positions are rebased to the start of the range, so a tag at
								// content position 12 copied from s = 10 gets Pos 2.
								tag.Pos = I.ItemTag.Pos - s;
								tags.Add(tag);
							}
							str.Append(c);
							attrs.Add(I.Attr(k));
						}
					}
				}
			}
		}
		#endregion

		#region Remove deleted/inserted
		/// <summary>
		/// Drops characters flagged inserted and flags every remaining character deleted. Replace
		/// uses this to turn the replaced span into tracked-deleted text.
		/// </summary>
		private void _RemoveInserted(ref StringBuilder text, ref List<Attr> attrs, ref List<InlineObject> tags)
		{
			// Walking from the end keeps indices of unvisited characters valid after each Remove.
			for (int i = text.Length-1; i >= 0; --i) {
				Attr a = attrs[i];
				if (a.inserted) {
					text.Remove(i, 1);
					attrs.RemoveAt(i);
					// After removing character i, tags beyond it shift down by one, and a tag
					// sitting exactly on i is removed with its character.
					for (int k = tags.Count - 1; k >= 0; --k) {
						if (tags[k].Pos > i) {
							InlineObject tag = tags[k];
							tag.Pos--;
							tags[k] = tag;
						} else if (tags[k].Pos == i) {
							tags.RemoveAt(k);
						}
					}
				} else {
					if (!attrs[i].deleted) {
						Attr o = attrs[i];
						o.deleted = true;
						attrs[i] = o;
					}
				}
			}
		}

		/// <summary>
		/// Mirror of _RemoveInserted: drops characters flagged deleted, with the same tag
		/// adjustment, and clears the inserted flag on every survivor.
		/// </summary>
		private void _RemoveDeleted(ref StringBuilder text, ref List<Attr> attrs, ref List<InlineObject> tags)
		{
			for (int i = text.Length-1; i >= 0; --i) {
				Attr a = attrs[i];
				if (a.deleted) {
					text.Remove(i, 1);
					attrs.RemoveAt(i);
					for (int k = tags.Count - 1; k >= 0; --k) {
						if (tags[k].Pos > i) {
							InlineObject tag = tags[k];
							tag.Pos--;
							tags[k] = tag;
						} else if (tags[k].Pos == i) {
							tags.RemoveAt(k);
						}
					}
				} else {
					if (attrs[i].inserted) {
						Attr o = attrs[i];
						o.inserted = false;
						attrs[i] = o;
					}
				}
			}
		}

		/// <summary>
		/// Accepts every tracked change by rebuilding from scratch. The whole content minus deleted
		/// characters is collected, all items are disposed and cleared, the rest is re-analyzed,
		/// and the caret is reset to 0. No undo record is produced.
		/// </summary>
		internal void AcceptAllTrackedChanges()
		{
			StringBuilder str;
			List<InlineObject> tags;
			List<Attr> attrs;
			_GetContentFromTo(0, ContentSize, out str, out attrs, out tags);
			_RemoveDeleted(ref str, ref attrs, ref tags); 
			foreach (Item I in _itemList) {
				I.Dispose();
			}
			_itemList.Clear();
			_UniscribeAnalyze(str.ToString(), attrs.ToArray(), tags.ToArray());
			SetSelection(0, 0);
		}
		#endregion

		#region Selection and caret positioning
		/// <summary>
		/// Keeps the anchor and moves only the caret end, as when extending a selection.
		/// </summary>
		internal bool MoveSelection(int pos)
		{
			return SetSelection(_sBase, pos);
		}

		internal bool MoveHLMarkup(int pos, int type)
		{
			return SetHLMarkup(_sBase, pos, type);
		}

		internal bool SetCaret(int pos)
		{
			return SetSelection(pos, pos);
		}
		#endregion

		#region Items
		private string _InitAttrsAndTags(string content, ref Attr[] attrs, InlineObject[] tags)
		{
			System.Text.StringBuilder input = new StringBuilder(content);
			Attr base_attr = Attr.Default;
			List<Attr> inputAttrs = ((null==attrs) ? new List<Attr>() : new List<Attr>(attrs));
			for (int i = 0; i < tags.Length; i++) {
				if (tags[i].Pos >= 0 && tags[i].Pos <= input.Length) {
					input.Insert(tags[i].Pos, '￼');
					if (inputAttrs.Count != 0) {
						inputAttrs.Insert(tags[i].Pos, base_attr);
					}
					for (int k = 0; k < tags.Length; k++) {
						if (k != i && tags[k].Pos >= tags[i].Pos) {
							tags[k].Pos++;
						}
					}
				}
			}
			attrs = (inputAttrs.Count != 0) ? inputAttrs.ToArray() : Attr.DefaultFormatting(input.Length);
			return input.ToString();
		}

		/// <summary>
		/// Linear search for the item containing position ix and the offset inside it. A position
		/// at or past ContentSize is in no item, giving itemIX == _itemList.Count and charIX 0,
		/// which the callers test for.
		/// </summary>
		private void _FindItemAndChar(int ix, out int itemIX, out int charIX)
		{
			itemIX = 0;
			while (itemIX < _itemList.Count) {
				Item I = _LogicalItem(itemIX);
				if (ix >= I.Pos && (ix - I.Pos) < I.Len) {
					charIX = ix - I.Pos;
					return;
				}
				++itemIX;
			}
			charIX = 0;
		}

		/// <summary>
		/// Steps back at least one character, crossing into the previous item when needed, and
		/// keeps going until a character stop or the first character of an item. Running off the
		/// start returns 0.
		/// </summary>
		public int PrevChar(int pos)
		{
			int itemIX;
			int charIX;
			_FindItemAndChar(pos, out itemIX, out charIX);
			do {
				--charIX;
				if (charIX < 0) {
					--itemIX;
					if (itemIX < 0) {
						return 0;
					}
					charIX = _LogicalItem(itemIX).Len-1;
				}
			} while (charIX > 0 && !_LogicalItem(itemIX).CharStop(charIX));
			return _LogicalItem(itemIX).Pos + charIX;	
		}

		/// <summary>
		/// Steps back to the previous word stop, crossing items as needed, and returns 0 when
		/// running off the start.
		/// </summary>
		public int PrevWord(int pos)
		{
			int itemIX;
			int charIX;
			_FindItemAndChar(pos, out itemIX, out charIX);
			do {
				--charIX;
				if (charIX < 0) {
					--itemIX;
					if (itemIX < 0) {
						return 0;
					}
					charIX = _LogicalItem(itemIX).Len-1;
				}
				// At the first character of a non-whitespace item the search stops at once, unless
				// both this and the previous item are tags. In that case the WordStop check
				// decides.
				if (	charIX == 0 
					 && !_LogicalItem(itemIX).Whitespace(charIX)
					 && (itemIX <= 0 || !_LogicalItem(itemIX - 1).IsTag || !_LogicalItem(itemIX).IsTag)) {
					 break;
				}
			} while (!_LogicalItem(itemIX).WordStop(charIX));
			return _LogicalItem(itemIX).Pos + charIX;	
		}

		/// <summary>
		/// Returns ContentSize when pos is already at the end. Otherwise it advances to the next
		/// character stop or item start. Reaching past the last item sets charIX to 0, which ends
		/// the loop before the item list is indexed out of range.
		/// </summary>
		public int NextChar(int pos)
		{
			int itemIX;
			int charIX;
			_FindItemAndChar(pos, out itemIX, out charIX);
			if (itemIX == _itemList.Count)  return ContentSize;
			do {
				++charIX;
				if (charIX >= _LogicalItem(itemIX).Len) {
					++itemIX;
					charIX = 0;
				}
			} while (charIX != 0 && !_LogicalItem(itemIX).CharStop(charIX));
			if (itemIX == _itemList.Count) { return ContentSize; }
			return _LogicalItem(itemIX).Pos + charIX;	
		}

		/// <summary>
		/// Moves forward to the next word stop. The start of a non-whitespace item also counts,
		/// except between two tags.
		/// </summary>
		public int NextWord(int pos)
		{
			int itemIX;
			int charIX;
			_FindItemAndChar(pos, out itemIX, out charIX);
			if (itemIX == _itemList.Count) { return ContentSize; }
			do {
				++charIX;
				if (charIX >= _LogicalItem(itemIX).Len) {
					++itemIX;
					charIX = 0;
				}
				// The itemIX >= Count terms make the break fire at the end of the content before
				// WordStop would index past the list.
				if (	charIX == 0 
					 && (itemIX >= _itemList.Count || !_LogicalItem(itemIX).Whitespace(charIX))
					 && (itemIX >= _itemList.Count || itemIX <= 0 || !_LogicalItem(itemIX-1).IsTag || !_LogicalItem(itemIX).IsTag)) {
					break;
				}
			} while (!_LogicalItem(itemIX).WordStop(charIX));
			if (itemIX == _itemList.Count) { return ContentSize; }
			return _LogicalItem(itemIX).Pos + charIX;	
		}

		/// <summary>
		/// Finds the start of the visual line containing pos. Items on one line share Top. An item
		/// whose Bottom matches its predecessor's but whose Top differs is taken to continue the
		/// predecessor's last line, so the search is handed to that predecessor. lineEnd on entry
		/// chooses the earlier line for an offset that is both the end of one line and the start of
		/// the next.
		/// </summary>
		public int HomePos(int pos, ref bool lineEnd)
		{
			int itemIX;
			int charIX;
			_FindItemAndChar(pos, out itemIX, out charIX);

			// The result is always a line start, so the out value is reset to false.
			bool wasLineEnd = lineEnd;
			lineEnd = false;

			if (0 == charIX) {
				if (0 == itemIX) {
					if (_itemList.Count != 0) {
						return _LogicalItem(0).Pos;
					}
					return 0;
				}
				// A position at the very end is treated as the last character of the last item.
				if (itemIX == _itemList.Count) {
					--itemIX;
					charIX = _LogicalItem(itemIX).Len - 1;
				} else {
					// At an item start on a new Top: the same Bottom means the predecessor wraps
					// onto this line. Otherwise the caret belongs to the previous line only if it
					// was shown at a line end.
					if (_LogicalItem(itemIX).Top != _LogicalItem(itemIX-1).Top) {
						if (_LogicalItem(itemIX).Bottom == _LogicalItem(itemIX-1).Bottom) {
							return _LogicalItem(itemIX-1).HomePos(_LogicalItem(itemIX-1).Len-1, wasLineEnd);
						} else {
							if (wasLineEnd) {
								--itemIX;
								charIX = _LogicalItem(itemIX).Len - 1;
							} else {
								return _LogicalItem(itemIX).Pos;
							}
						}
					}
				}
			}

			// Walks back to the first item on the same visual line.
			while (itemIX > 0 && _LogicalItem(itemIX).Top == _LogicalItem(itemIX-1).Top) {
				--itemIX;
			}
			if (itemIX > 0 && _LogicalItem(itemIX).Bottom == _LogicalItem(itemIX-1).Bottom) {
				return _LogicalItem(itemIX-1).HomePos(_LogicalItem(itemIX-1).Len-1, wasLineEnd);
			} else {
				return _LogicalItem(itemIX).HomePos(charIX, wasLineEnd);
			}
		}

		/// <summary>
		/// Finds the end of the visual line containing pos, sets lineEnd to true and delegates the
		/// offset within the last item of that line to Item.EndPos.
		/// </summary>
		public int EndPos(int pos, ref bool lineEnd)
		{
			int itemIX;
			int charIX;
			_FindItemAndChar(pos, out itemIX, out charIX);

			bool wasLineEnd = lineEnd;
			lineEnd = true;

			if (itemIX == _itemList.Count) {
				return ContentSize;
			} else {
				// If a multiline item's own line end is its final character and the next item
				// shares its Bottom, the line continues into that next item, so the search
				// restarts at the next item's start.
				if (	_LogicalItem(itemIX).Multiline
					 && _LogicalItem(itemIX).EndPos(charIX, wasLineEnd) == _LogicalItem(itemIX).Pos + _LogicalItem(itemIX).Len
					 && itemIX < _itemList.Count-1
					 && _LogicalItem(itemIX).Bottom == _LogicalItem(itemIX+1).Bottom) {
					itemIX++;
					charIX = 0;
				} else {
					// An offset shown at a line end that is also an item start on a new Top
					// belongs to the previous item's line.
					if (wasLineEnd && 0 == charIX) {
						if (itemIX > 0 && _LogicalItem(itemIX).Top != _LogicalItem(itemIX-1).Top) {
							--itemIX;
							charIX = _LogicalItem(itemIX).Len - 1;
							return _LogicalItem(itemIX).EndPos(charIX, wasLineEnd);
						}
					}
				}
			}
			// Walks forward to the last item sharing this line's Top.
			while (itemIX < _itemList.Count-1 && _LogicalItem(itemIX+1).Top == _LogicalItem(itemIX).Top) {
				++itemIX;
			}
			return _LogicalItem(itemIX).EndPos(charIX, wasLineEnd);
		}

		#region Stuff
		/// <summary>
		/// Returns one flag per character in [s, e) marking characters that begin a word.
		/// Apostrophes are never marked, and neither is a word stop right after an apostrophe, so
		/// "don't" marks only the d, if at all.
		/// </summary>
		public bool[] CasePositions(int s, int e)
		{
			List<bool> result = new List<bool>();
			for (int i = 0; i< _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				for (int k = 0; k < I.Len; k++) {
					if (s<= I.Pos+k && I.Pos+k< e) {
						if (I.Text[k] == '\'' || I.Text[k] == '’' || I.Text[k] == 8217) {
							result.Add(false);
						} else if (k==0 && !I.Whitespace(k)) {
							result.Add(true);
						} else if (I.WordStop(k)) {
							if (k > 0 && (I.Text[k-1] == '\'' || I.Text[k-1] == '’' || I.Text[k-1] == 8217)) {
								result.Add(false);
								continue;
							}
							result.Add(true);
						} else {
							result.Add(false);
						}
					}
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Reads one attribute bit per character in [start, end); the defaults cover all content.
		/// </summary>
		public bool[] AttrBits(int bit, int start = 0, int end = int.MaxValue)
		{
			List<bool> result = new List<bool>();
			for (int i = 0; i< _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				for (int k = 0; k < I.Len; k++) {
					if (I.Pos+k >= start && I.Pos+k < end) {
						result.Add(I.Attr(k).Bit(bit));
					}
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Writes value[n] into the bit of the n-th character counting from position 0. A null or
		/// short array clears the bit for the characters beyond it, e.g. five characters with a
		/// three-element array clear characters 3 and 4. Returns whether any Attr differs from
		/// before.
		/// </summary>
		public bool AttrBits(int bit, bool[] value)
		{
			bool modified = false;
			int position = 0;
			for (int i = 0; i< _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				for (int k = 0; k < I.Len; k++) {
					Attr oldValue = I.AttrList()[k];
					if (value==null || position >= value.Length) {
						I.AttrList()[k].Bit(bit, false);
					} else {
						I.AttrList()[k].Bit(bit, value[position]);
					}
					modified |= (I.AttrList()[k] != oldValue);
					++position;
				}
			}
			return modified;
		}

		/// <summary>
		/// Reads the bit field [start, start + width) from every character of the content; there is
		/// no position range.
		/// </summary>
		public ulong[] AttrFields(int start, int width)
		{
			List<ulong> result = new List<ulong>();
			for (int i = 0; i< _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				for (int k = 0; k < I.Len; k++) {
					result.Add(I.Attr(k).Field(start, width));
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Same positional rule as the bit setter: a missing or short array writes 0 into the field
		/// for the remaining characters.
		/// </summary>
		public bool AttrFields(int start, int width, ulong[] value)
		{
			bool modified = false;
			int position = 0;
			for (int i = 0; i< _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				for (int k = 0; k < I.Len; k++) {
					Attr oldValue = I.AttrList()[k];
					if (value==null || position >= value.Length) {
						I.AttrList()[k].Field(start, width, 0);
					} else {
						I.AttrList()[k].Field(start, width, value[position]);
					}
					modified |= (I.AttrList()[k] != oldValue);
					++position;
				}
			}
			return modified;
		}
		#endregion

		/// <summary>
		/// Sets or clears one of the two underline flags on characters in the sorted range [s, e).
		/// Tracked-deleted characters are left untouched.
		/// </summary>
		public void SetRangeCurly(int s, int e, bool set, bool curly1)
		{
			if (e<s) {
				int temp = e;
				e = s;
				s = temp;
			}
			for (int i = 0; i< _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				if (I.Pos+I.Len >= s) {
					if (I.Pos > e) break;
					for (int k = 0; k < I.Len; k++) {
						if (!I.AttrList()[k].deleted && I.Pos+k >= s && I.Pos+k < e) {
							if (curly1) {
								I.AttrList()[k].curly1 = set;
							} else {
								I.AttrList()[k].curly2 = set;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Tags each character in the sorted range [s, e) with its place in the interval and sets
		/// autoPickActive on all of them. For s 3, e 6 this gives 3 open, 4 middle, 5 close; for s
		/// 3, e 4 a single standalone. With set false the marks become none.
		/// </summary>
		public void _SetRangeAutoPick(int s, int e, bool set, bool active)
		{
			if (e<s) {
				int temp = e;
				e = s;
				s = temp;
			}
			for (int i = 0; i< _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				if (I.Pos+I.Len >= s) {
					if (I.Pos > e) break;
					for (int k = 0; k < I.Len; k++) {
						if (I.Pos+k >= s && I.Pos+k < e) {
							I.AttrList()[k].autoPickActive = active;
							if (set) {
								if (I.Pos+k == s && e == (s+1)) {
									I.AttrList()[k].autoPick = Attr.interval.standalone;
								} else if (I.Pos+k == s) {
									I.AttrList()[k].autoPick = Attr.interval.open;
								} else if (I.Pos+k == e-1) {
									I.AttrList()[k].autoPick = Attr.interval.close;
								} else {
									I.AttrList()[k].autoPick = Attr.interval.middle;
								}
							} else {
								I.AttrList()[k].autoPick = Attr.interval.none;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the editable highlight bits common to a range. A caret combines the characters
		/// on each side of it, so left 0b0110 and right 0b0011 give 0b0010. A caret at 0 or at the
		/// end, or empty content, gives 0.
		/// </summary>
		public ulong GetRangeCommonEditableHLs(int start, int end)
		{
			if (Empty)
				return 0;

			int s = start;
			int e = end;
			int temp;
			if (e < s) {
				temp = e;
				e = s;
				s = temp;
			}

			if (s == e) {
				if (s == 0)
					return 0;
				if (s == ContentSize)
					return 0;

				int itemIX_r;
				int charIX_r;

				int itemIX_l;
				int charIX_l;

				_FindItemAndChar(s, out itemIX_r, out charIX_r);
				itemIX_l = itemIX_r;
				charIX_l = charIX_r - 1;

				// A caret at an item start takes its left character from the last character of the
				// previous item.
				if (charIX_l < 0) {
					itemIX_l = itemIX_l - 1;
					charIX_l = _LogicalItem(itemIX_l).Len - 1;
				}

				Attr left = _LogicalItem(itemIX_l).Attr(charIX_l);
				Attr right = _LogicalItem(itemIX_r).Attr(charIX_r);

				return (left.editableHighlights & right.editableHighlights);
			} else {
				// Starts with all bits set and ANDs in each character in [s, e), so only bits set
				// on every character remain.
				ulong common = ulong.MaxValue;
				for (int i = 0; i < _itemList.Count; i++) {
					Item o = _LogicalItem(i);
					if (o.Pos + o.Len >= s) {
						if (o.Pos > e) break;
						for (int k = 0; k < o.Len; k++) {
							if (o.Pos + k >= s && o.Pos + k < e) {
								common &= o.Attr(k).editableHighlights;
							}
						}
					}
				}
				return common;
			}
		}

		/// <summary>
		/// For a caret, returns the font key of the character before it, or of the first character
		/// at position 0. For a range it ANDs the keys of all characters, which yields the shared
		/// key when all keys are equal.
		/// </summary>
		public uint GetRangeCommonFontIndex(int start, int end)
		{
			if (Empty)
				return 0;

			int s = start;
			int e = end;
			int temp;
			if (e < s) {
				temp = e;
				e = s;
				s = temp;
			}

			if (s == e) {
				int itemIX_r;
				int charIX_r;
				_FindItemAndChar(s, out itemIX_r, out charIX_r);
				charIX_r = charIX_r - 1;
				if (charIX_r < 0) {
					itemIX_r = itemIX_r - 1;
					if (itemIX_r < 0) {
						itemIX_r = 0;
						charIX_r = 0;
					} else {
						charIX_r = _LogicalItem(itemIX_r).Len - 1;
					}
				}
				Attr right = _LogicalItem(itemIX_r).Attr(charIX_r);
				return right.fontKey;
			} else {
				uint common = uint.MaxValue;
				for (int i = 0; i < _itemList.Count; i++) {
					Item o = _LogicalItem(i);
					if (o.Pos + o.Len >= s) {
						if (o.Pos > e) break;
						for (int k = 0; k < o.Len; k++) {
							if (o.Pos + k >= s && o.Pos + k < e) {
								common &= o.Attr(k).fontKey;
							}
						}
					}
				}
				return common;
			}
		}

		/// <summary>
		/// Publishes the selection's font key to the options after each SetSelection; it skips
		/// empty content, where no character exists to read.
		/// </summary>
		private void _SetSelectionFormatStatus()
		{
			if (Empty)
				return;
			_options.FontKey = GetRangeCommonFontIndex(_sBase, _sInsertion);
		}

		/// <summary>
		/// Items receive the sorted range in content positions and work out their own overlap.
		/// </summary>
		private void _UniscribeApplySelection()
		{
			int s = _sBase;
			int e = _sInsertion;
			if (e < s) {
				int temp = e;
				e = s;
				s = temp;
			}
			for (int i = 0; i< _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				I.SetSel(s, e);
			}
		}

		/// <summary>
		/// Selects whole items on selectLine and clears the selection on others. Non-selected items
		/// on hoverLine get highlight 5 set and the rest have it cleared. The Line values come from
		/// the last render.
		/// </summary>
		internal void SelectLines(int selectLine, int hoverLine)
		{
			for (int i = 0; i < _itemList.Count; i++) {
				Item I = _LogicalItem(i);
				if (I.Line == selectLine) {
					I.SetSel(0, int.MaxValue);
				} else {
					I.SetSel(-1, 0);
					if (I.Line == hoverLine) {
						I.SetHL(5, true);
					} else {
						I.SetHL(5, false);
					}
				}
			}
		}
		#endregion

		#region Coordinates
		/// <summary>
		/// Maps a content offset to caret coordinates using the item containing it. Past the end,
		/// the last item's final caret position is used and lineEnd is forced true. With no items,
		/// the top corner on the paragraph's starting side is used.
		/// </summary>
		public void OffsetToXY(int offset, ref bool lineEnd, out int x, out int y)
		{
			for(int i = 0; i < _itemList.Count; i++) {
				Item el = _LogicalItem(i);
				if(offset >= el.Pos && offset < el.Pos + el.Len) {
					el.CPToXY(offset, _gRTL, ref lineEnd, out x, out y);
					// An offset at an item start flagged as a line end is drawn at the end of the
					// previous item instead.
					if(lineEnd && offset == el.Pos && i > 0) {
						Item el2 = _LogicalItem(i - 1);
						x = el2.LastCaretPos(RTL).X;
						y = el2.LastCaretPos(RTL).Y;
					}
					return;
				}
			}
			if (_itemList.Count == 0) {
				x = RTL ? _bounds.Right : _bounds.Left;
				y = _bounds.Top;
			} else {
				Item item = _LogicalItem(_itemList.Count - 1);
				x = item.LastCaretPos(RTL).X;
				y = item.LastCaretPos(RTL).Y;
				lineEnd = true;
			}
		}

		public int XYToOffset(int xpos, int ypos, out int snappedX, out int snappedY, out bool lineEnd)
		{
			bool RTLPointed;
			return XYToOffset(xpos, ypos, out snappedX, out snappedY, out lineEnd, out RTLPointed);
		}

		/// <summary>
		/// Clamps the point into the rendered area and asks each visual item, in visual order, to
		/// snap it to a character position. The first item that accepts it supplies the offset and
		/// its direction. With no items, or no match, it returns 0 at the starting corner.
		/// </summary>
		public int XYToOffset(int xpos, int ypos, out int snappedX, out int snappedY, out bool lineEnd, out bool RTLPointed)
		{
			if (_itemList.Count > 0) {
				xpos = xpos < _bounds.Left ? _bounds.Left : xpos;
				xpos = xpos >= _bounds.Right ? _bounds.Right - 1: xpos;
				ypos = ypos < _bounds.Top ? _bounds.Top - 1: ypos;
				ypos = ypos < 0 ? 0 : ypos;
				// The lowest point allowed is one pixel above the bottom of the last visual item.
				Item last = _VisualItem(_itemList.Count - 1);
				ypos = ypos >= last.Bottom ? last.Bottom - 1: ypos;
				for (int i = 0; i < _itemList.Count; i++) {
					Item m = _VisualItem(i);
					int pos = m.SnapXYToCP(RTL, xpos, ypos, out snappedX, out snappedY, out lineEnd);
					if (-1 != pos) {
						RTLPointed = m.RTL;
						return pos;
					}
				}
			}
			snappedX = RTL ? _bounds.Right : _bounds.Left;
			snappedY = _bounds.Top;
			lineEnd = false;
			RTLPointed = RTL;
			return 0;
		}
		#endregion

		#region Display

        /// <summary>
        /// Lays out all items inside bounds, scrolled up by vpos, and returns the content height in
        /// unscrolled coordinates. Each pass of the outer loop fills one visual line: items are
        /// shaped, wrapped to the width, added until one overflows, then reordered for bidi and
        /// given X positions. Throws if the visual map does not end up covering every item.
        /// </summary>
        public int Render(Rectangle bounds, int vpos)
        {
            int displayedBottom = 0;
            _bounds = bounds;
            _visualToLogicalList.Clear();

            // Tag numbering
            int number = 0;
            // Numbered tags get consecutive display numbers 1, 2, 3… in logical order on every
            // render.
            for (int i = 0; i < _itemList.Count; i++)
            {
                Item item = _LogicalItem(i);
                if (item.IsTag && item.ItemTag.Numbered)
                    item.ItemTag.QIX = ++number;
            }

            // Y of the current line in client coordinates, e.g. bounds.Y 10 and vpos 40 put the
            // first line at -30.
            int vposnull = _bounds.Y - vpos;

            int currItem = 0;
            // build visible items - set X coords
            int itemIdx = 0;
            int line = 0;
            // Width already taken on the current line by the tail of a multiline item from the
            // previous line; the next line starts after it.
            int carried = 0;

            int lineW = _bounds.Right - _bounds.Left;
            _firstItemNotToShow = _itemList.Count;

            // Set once the line that receives the ellipsis has been laid out, after which nothing
            // more is placed.
            bool truncLine = false;
            int currContentWidth, truncBmpW;
            while (itemIdx < _itemList.Count)
            {
                currContentWidth = carried;
                truncBmpW = 0;
                itemIdx = currItem;
                for (; itemIdx < _itemList.Count; itemIdx++)
                {
                    Item i1 = _LogicalItem(itemIdx);
                    // Items are reshaped on every render with the current non-printable setting,
                    // fonts and options before their widths are read.
                    i1.ShapeAndPlaceItem(i1.ReplaceWS(_options.ShowNonPrintable), _lineHeight, _uscFonts, _options, _gRTL);

                    i1.BreakLongLines(lineW, _lineHeight, _gRTL);

                    i1.ClearTrunc();
                    // Truncation is possible only with an ellipsis image and when the line after
                    // this one would reach past the bottom of bounds. In that case the ellipsis
                    // width is reserved at the line end.
                    bool canTrunc = (null != _bmpTrunc && vposnull + _lineHeight + _LogicalItem(currItem).TotalHeight > bounds.Bottom);
                    truncBmpW = canTrunc ? _bmpTrunc.Width : 0;
                    // A lone space between two non-space items may overflow the line, so a line
                    // never starts with it.
                    if (currContentWidth + i1.TotalWidth > lineW - truncBmpW && !_SingleSpaceItem(itemIdx))
                    {
                        // simplest truncation: if this is the last visible line
                        // and the item doesn't fit fully, just shorten it and put
                        // an ellipsis after it
                        if (itemIdx == currItem && carried == 0)
                        {
                            // first part of a long item
                            itemIdx++;
                            // An oversized item that starts a line is consumed, but only the width
                            // of its first part counts for this line.
                            currContentWidth = i1._parts[0].Width;
                            // the rest of the item will be cut off
                            if (!canTrunc || truncLine)
                                break;

                            truncLine = true;
                            displayedBottom = vposnull + _lineHeight;
                            int displayedLines = 0;
                            // Counts how many further whole lines fit, e.g. first bottom 100, line
                            // height 20, bounds bottom 150 → 120 and 140 fit, 160 does not. That
                            // gives 2 lines and displayedBottom 140.
                            while (displayedBottom + _lineHeight <= bounds.Bottom)
                            {
                                displayedLines++;
                                displayedBottom += _lineHeight;
                            }
                            i1.SetTrunc(displayedLines, lineW - truncBmpW, _gRTL);
                            // continuing incomplete item - no new line
                            break;
                        }

                        if (!canTrunc || truncLine)
                            break;

                        truncLine = true;
                        displayedBottom = vposnull + _lineHeight;
                        // the last one fits (at least partially) so let it fit
                        if (itemIdx >= _itemList.Count || i1.Multiline || i1.RTL != _gRTL)
                            break;

                        // A single-line item in the paragraph direction is cut to the space left,
                        // at least 1 pixel, e.g. width 300, ellipsis 12, used 250 → 38, and stays
                        // on this line.
                        i1.SetTrunc(0, Math.Max(1, lineW - truncBmpW - currContentWidth), _gRTL);
                        itemIdx++;
                        currContentWidth += i1.TotalWidth;
                        break;
                    }
                    currContentWidth += i1.TotalWidth;
                }
                // Every pass overwrites this; the value from the pass that ends the loop is what
                // the painters use.
                _firstItemNotToShow = itemIdx;
                // now we have found something that fits in/exceeds lineW
                // assign x values for visible items
                if (itemIdx > currItem)
                {
                    // RTL lines are right-aligned by starting at Right minus the line width. LTR
                    // lines start after any carried width.
                    int currXpos = _gRTL ? _bounds.Right - currContentWidth : _bounds.Left + carried;

                    int[] vizMap = _BuildVisualMapping(currItem, itemIdx - currItem);

                    for (int i = currItem; i < itemIdx; i++)
                    {
                        // The mapping is relative to the line's first item, so currItem is added
                        // to get logical indices.
                        _visualToLogicalList.Add(vizMap[i - currItem] + currItem);
                        Item item = _VisualItem(i);
                        item.SetXY(currXpos, vposnull, _lineHeight, RTL, _bounds);
                        item.Line = line;
                        if (item.Multiline)
                        {
                            // -- only in this case we need to know if it is the last part of the multiline item
                            item.EOL = itemIdx == _itemList.Count;
                        }
                        else
                        {
                            // The visually last item on the line is marked as the line end. In RTL
                            // that is the leftmost item, visual index currItem.
                            item.EOL = _gRTL ? i == currItem : i == itemIdx - 1;
                        }
                        currXpos += item.TotalWidth;
                    }
                    // last visual item after BiDi reordering
                    Item lastOnLine = _VisualItem(itemIdx - 1);
                    // next vertical position depends on Multiline, changed line height
                    vposnull += lastOnLine.NextLineOffset;
                    // Width carried into the next line comes from the item shown last after bidi
                    // reordering.
                    carried = lastOnLine.Carried;
                    // but if we stopped due to a paragraph separator we have to calculate manually
                    if (itemIdx == _itemList.Count && _VisualItem(itemIdx - 1).Multiline)
                        vposnull += _lineHeight;

                    currItem = itemIdx;
                    line++;
                }
                else
                {
                    // the item is too big to fit in lineW
                    Item temp = _LogicalItem(currItem - 1);
                    // Reached when no item was placed in this pass. The Y advances by the previous
                    // logical item's carried height, carried width resets, and that item becomes a
                    // line end.
                    vposnull += temp.CarriedHeight;
                    carried = 0;
                    temp.EOL = true;
                }
            }

            // Without truncation everything is laid out, so all items are painted and the height
            // runs to the current line position.
            if (!truncLine)
            {
                _firstItemNotToShow = _itemList.Count;
                displayedBottom = vposnull;
            }
            if (_visualToLogicalList.Count != _itemList.Count)
            {
                string s = string.Format("VtoL = {0} items = {1}", _visualToLogicalList.Count, _itemList.Count);
                throw new ArgumentException(s);
            }
            // Height in content coordinates, e.g. top 10, vpos 40 and displayedBottom 200 give
            // 230.
            return displayedBottom - _bounds.Top + vpos;
        }

        /// <summary>
        /// Lays out one line per paragraph for a list. Items are never wrapped, and a line ends at
        /// a paragraph separator. The item that overflows is truncated, and the items after it up
        /// to the separator are shaped but marked invisible. Returns the widest line, capped at the
        /// bounds width, and the height down to the first line near the bottom.
        /// </summary>
        internal Size RenderACList(Rectangle bounds)
        {
            Size sz = bounds.Size;
            _bounds = bounds;
            _visualToLogicalList.Clear();

            // Tag numbering
            int number = 0;
            for (int i = 0; i < _itemList.Count; i++)
            {
                Item item = _LogicalItem(i);
                if (item.IsTag && item.ItemTag.Numbered)
                    item.ItemTag.QIX = ++number;
            }

            int currentVPos = _bounds.Top;

            int currentItem = 0;
            // build visible items - set X coords
            int itemIdx = 0;
            int line = 0;

            // The ellipsis width is reserved on every line up front rather than only when
            // truncation occurs.
            int truncW = (null == _bmpTrunc ? 0 : _bmpTrunc.Width);
            int lineW = _bounds.Width - truncW;
            int maxLineW = 0;

            _firstItemNotToShow = 0;



            int firstItemY = 0;
            while (itemIdx < _itemList.Count)
            {
                int currentContentWidth = 0;
                itemIdx = currentItem;
                for (; itemIdx < _itemList.Count; itemIdx++)
                {
                    Item item = _LogicalItem(itemIdx);
                    item.ShapeAndPlaceItem(item.ReplaceWS(_options.ShowNonPrintable), _lineHeight, _uscFonts, _options, _gRTL);

                    // int.MaxValue width keeps each item on a single line.
                    item.BreakLongLines(int.MaxValue, _lineHeight, _gRTL);

                    item.ClearTrunc();
                    item.Invisible = false;
                    if (currentContentWidth + item.TotalWidth > lineW || _ParagraphSeparator(itemIdx))
                    {
                        if (!_ParagraphSeparator(itemIdx))
                        {
                            // The hiding loop stops after hiding the separator item, so the
                            // separator and everything hidden before it stay on this line.
                            item.SetTrunc(0, Math.Max(1, lineW - currentContentWidth), _gRTL);
                            currentContentWidth += item.TotalWidth;
                            // Everything that fits on the line is shown, the remaining items of the line are made invisible.
                            while (itemIdx + 1 < _itemList.Count && !_ParagraphSeparator(itemIdx))
                            {
                                itemIdx++;
                                Item hideAllButIt = _LogicalItem(itemIdx);
                                hideAllButIt.ShapeAndPlaceItem(hideAllButIt.ReplaceWS(_options.ShowNonPrintable), _lineHeight, _uscFonts, _options, _gRTL);

                                hideAllButIt.BreakLongLines(int.MaxValue, _lineHeight, _gRTL);

                                hideAllButIt.Invisible = true;
                                currentContentWidth += hideAllButIt.TotalWidth;
                            }
                        }
                        itemIdx++;
                        break;
                    }
                    currentContentWidth += item.TotalWidth;
                }

                // Tracks the widest line, but never more than the full bounds width (lineW +
                // truncW).
                maxLineW = Math.Min(Math.Max(maxLineW, currentContentWidth), lineW + truncW);

                int currXpos = _gRTL ? _bounds.Right - currentContentWidth : _bounds.Left;

                int[] vizMap = _BuildVisualMapping(currentItem, itemIdx - currentItem);

                for (int i = currentItem; i < itemIdx; i++)
                {
                    _visualToLogicalList.Add(vizMap[i - currentItem] + currentItem);
                    Item v = _VisualItem(i);
                    v.SetXY(currXpos, currentVPos, _lineHeight, RTL, _bounds);
                    v.Line = line;
                    if (v.Multiline)
                    {
                        // -- only in this case we need to know if it is the last part of the multiline item
                        v.EOL = itemIdx == _itemList.Count;
                    }
                    else
                    {
                        v.EOL = _gRTL ? i == currentItem : i == itemIdx - 1;
                    }
                    currXpos += v.TotalWidth;
                }
                // Marks the first line whose bottom reaches within one line height of the bounds
                // bottom. Its items are the last ones painted, and its top becomes firstItemY.
                // With top 0, bottom 100 and line height 20, that is the line at 60.
                if (_firstItemNotToShow == 0 && currentVPos + LineHeight >= _bounds.Bottom - LineHeight)
                {
                    _firstItemNotToShow = itemIdx;
                    firstItemY = currentVPos;
                }
                currentVPos += LineHeight;

                line++;
                currentItem = itemIdx;
            }

            // No line reached the bottom zone, so every item is painted and firstItemY is the Y
            // just below the last line.
            if (_firstItemNotToShow == 0)
            {
                _firstItemNotToShow = _itemList.Count;
                firstItemY = currentVPos;
            }

            if (_visualToLogicalList.Count != _itemList.Count)
            {
                string s = string.Format("VtoL = {0} items = {1}", _visualToLogicalList.Count, _itemList.Count);
                throw new ArgumentException(s);
            }

            // the list is made arbitrarily wide if it is RTL.
            if (_gRTL)
            {
                for (int i = 0; i < _itemList.Count; i++)
                {
                    Item I = _LogicalItem(i);
                    I.SetXY(-(_bounds.Right - maxLineW), 0, _lineHeight, RTL, _bounds);
                }
            }

            sz.Height = firstItemY - _bounds.Top;
            sz.Width = maxLineW;
            return sz;
        }
		#endregion

        #region Drawing
        /// <summary>
        /// An item without parts cannot be painted. Any such item is logged and reported, and
        /// UniscribeTextOut then paints nothing at all.
        /// </summary>
        internal bool CheckParts()
        {
            foreach (Item item in _itemList)
            {
                if ((item._parts == null)||(item._parts.Count == 0)) {
                    Log.WriteError(String.Format("Mantis 6544 occured: _parts is {0}null, count: {1}", (item._parts == null) ? "" : "not ", (item._parts == null) ? -1 : item._parts.Count));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Paints backgrounds of visible, vertically intersecting items, which accumulate the
        /// selection rectangle into _selEmbedRect from an empty start.
        /// </summary>
        private void _PaintBackground(IntPtr hdc, Rectangle rect)
        {
            _selEmbedRect = new Rectangle();
            // Loops run over visual indices, so they depend on the map and count produced by the
            // last render.
            for (int i = 0; i < _firstItemNotToShow; i++)
            {
                Item item = _VisualItem(i);
                if (item.Bottom < rect.Top)
                    continue;
                if (item.Top > rect.Bottom)
                    continue;
                if (!item.Invisible)
                    item.PaintItemBackground(hdc, _gRTL, _options, ref _selEmbedRect);
            }
        }

        /// <summary>
        /// Paints text of each visible item that intersects rect vertically, selecting that item's
        /// font into the DC for the call.
        /// </summary>
        private void _PaintForeground(IntPtr hdc, Rectangle rect)
        {
            for (int i = 0; i < _firstItemNotToShow; i++)
            {
                Item item = _VisualItem(i);
                if (item.Bottom < rect.Top)
                    continue;
                if (item.Top > rect.Bottom)
                    continue;
                if (item.Invisible)
                    continue;
                UniscribeFont font = _uscFonts[item.fontKey];

                // ToHfont creates a new GDI font handle each time, so it is deselected and deleted
                // after the item is drawn.
                IntPtr fontHandle = font.font.ToHfont();
                IntPtr oldFont = Gdi32.SelectObject(hdc, fontHandle);

                item.PaintItemForeground(hdc, _gRTL, _options, font);

                // The ellipsis is drawn after a truncated item, or after a line-end item other
                // than the final item when an ellipsis image exists.
                if (item.Truncated || (null != _bmpTrunc && item.EOL && item != _LogicalItem(_itemList.Count - 1)))
                {
                    using (Graphics g = Graphics.FromHdc(hdc))
                    {
                        // If a line is not complete the last item is truncated otherwise some next item will be truncated with an EOL flag
                        // EOL flag only true if the item is not multiline
                        if (item.Truncated)
                        {
                            g.DrawImage(_bmpTrunc, item.TruncPos(_bmpTrunc.Width, _gRTL));
                        }
                        else
                        {
                            Point p = new Point();
                            LinePart lastPartOnLine = item._parts[item._parts.Count - 1];
                            p.Y = lastPartOnLine.Y;
                            p.X = _gRTL ? lastPartOnLine.X - _bmpTrunc.Width : lastPartOnLine.X + lastPartOnLine.Width;
                            // Only if the next line would not fit; vertical adaptation of EditBoxes may change _bounds
                            // after a rendering operation
                            if (p.Y + 2 * _lineHeight  > _bounds.Bottom)
                            {
                                g.DrawImage(_bmpTrunc, p);
                            }
                        }
                    }
                }

                Gdi32.SelectObject(hdc, oldFont);
                Gdi32.DeleteObject(fontHandle);
            }
        }

        /// <summary>
        /// Paints everything inside rect through GDI on the Graphics object's device context. The
        /// caller's clip region is saved, painting is clipped to rect, and the clip is restored
        /// afterwards. Nothing is drawn for empty content or when an item has no parts.
        /// </summary>
        public void UniscribeTextOut(Graphics g, int xpos, int ypos, Rectangle rect)
        {
            if (Empty)
                return;

            if (!CheckParts())
                return;

            // Uniscribe works with GDI32 DCs.
            IntPtr hdc = g.GetHdc();

            // Save the current clipping region
            IntPtr oldRegion = Gdi32.CreateRectRgn(0, 0, 1, 1);
            // GetClipRgn fills an existing region, which is why a 1×1 region is created first as a
            // container.
            Gdi32.GetClipRgn(hdc, oldRegion);

            // Make the display area visual region
            RECT winRect = new RECT(rect);
            IntPtr updateRegion = Gdi32.CreateRectRgnIndirect(ref winRect);
            Gdi32.SelectClipRgn(hdc, updateRegion);

            // Backgrounds use opaque mode. Text then uses transparent mode so glyph cells do not
            // overwrite the painted backgrounds and selection.
            Gdi32.SetBkMode(hdc, Gdi32.SetBkModeType.OPAQUE);

            _PaintBackground(hdc, rect);

            Gdi32.SetBkMode(hdc, Gdi32.SetBkModeType.TRANSPARENT);

            _PaintForeground(hdc, rect);

            // inline done sep (painting twice)
            Gdi32.ExtSelectClipRgn(hdc, updateRegion, 3);
            Gdi32.SetBkMode(hdc, Gdi32.SetBkModeType.TRANSPARENT);

            _PaintForeground(hdc, rect);

            // Restore the previous clipping region
            Gdi32.SelectClipRgn(hdc, oldRegion);
            Gdi32.DeleteObject(updateRegion);
            Gdi32.DeleteObject(oldRegion);

            // The HDC must be released before the Graphics object is used again.
            g.ReleaseHdc(hdc);

            return;
        }

		#endregion

		#region Internal helper methods
		private Item _LogicalItem(int logicalIdx)
		{
			return _itemList[logicalIdx];
		}

		/// <summary>
		/// Valid only after a render has filled the visual map for the index asked.
		/// </summary>
		private Item _VisualItem(int visualIdx)
		{
			int logicalIndex = _visualToLogicalList[visualIdx];
			return _LogicalItem(logicalIndex);
		}

		/// <summary>
		/// Collects the bidi levels of count consecutive logical items and lets ScriptLayout
		/// compute their display order. Entry v of the result is the logical offset, from start, of
		/// the item shown at visual position v. Returns null for count 0 or on failure.
		/// </summary>
		private int[] _BuildVisualMapping(int start, int count)
		{
			if (count != 0) {
				byte[] oldBidi = new byte[count];
				int i;
				for (i = 0; i<count; i++) {
					oldBidi[i]= _LogicalItem(start+i).BIDI;
				}
				int[] visualToLogical = new int[count];
				IntPtr h = UniScribe.ScriptLayout( count, oldBidi, visualToLogical, IntPtr.Zero);
				if (h == HRESULT.S_OK) return visualToLogical;
			}
			return null;
		}


		/// <summary>
		/// Itemizes the whole input and appends items to _itemList. A first pass runs ScriptBreak
		/// per script item and fills per-character attributes and break flags. A second pass cuts
		/// the text into smaller items at every boundary the editor needs. Returns false only when
		/// itemization fails.
		/// </summary>
		private unsafe bool _BuildMergedItemList(string input, Attr[] attrList, InlineObject[] tags)
		{
			IntPtr h;

			int nScripts = 0;
			ScriptProperties** sp = null;
			// The script-properties table is indexed by each item's eScript and supplies the
			// complex-script and word-breaking flags used in the second pass.
			h = UniScribe.ScriptGetProperties(&sp, ref nScripts);

			uint buffer_size = 1;
			ScriptItem[] scriptItems;
			uint scriptItemCount = 0;
			// Buffer sizes go 2, 4, 8…, doubling while ScriptItemize reports the array too small.
			do {
				buffer_size *= 2;
				scriptItems = new ScriptItem[buffer_size];
				h = UniScribe.ScriptItemize(input, input.Length, scriptItems.Length,
					ref _sc, ref _ss, scriptItems, ref scriptItemCount);
			} while (h == HRESULT.E_OUTOFMEMORY);
			if (h != HRESULT.S_OK) {
				return false;
			}

			// Log attributes are filled per script item into one array covering the whole input.
			ScriptLogAttr[] logAttrList = new ScriptLogAttr[input.Length];
			for (int i = 0; i < (long)scriptItemCount; i++) {
				int start = scriptItems[i].iCharPos;
				// ScriptItemize also writes a terminating entry whose iCharPos is the input
				// length, so i + 1 is valid for the last item and gives its length.
				int count = scriptItems[i + 1].iCharPos - start;
				fixed (ScriptLogAttr* p = &logAttrList[scriptItems[i].iCharPos]) {
					UniScribe.ScriptBreak(input.Substring(start, count), count, ref scriptItems[i].analysis, p);
				}

				for (int k = 0; k < count; k++) {
					// Only the first character of each script item is marked as an item start.
					attrList[start + k].itemStart = (0 == k);

					attrList[start + k].CJK = CJK.IsCJK(input[start + k]) || (_CJK && CJK.IsAmbivalentSymbol(input[start + k]));
					attrList[start + k].fCJKBreak = CJK.CJKBreak(input[start + k]);
					attrList[start + k].fCJK_OP = CJK.CJK_OP(input[start + k]);
					attrList[start + k].fCJK_CL = CJK.CJK_CL(input[start + k]);

					attrList[start + k].fPunct = char.IsPunctuation(input[start + k]);
					attrList[start + k].fBidiStrong = BiDi.Strong(input[start + k]);

					// The RTL flag comes from the script item's level unless the character is
					// weak, already forced RTL, and in an item whose fRTL matches fLayoutRTL.
					if (attrList[start + k].fBidiStrong || !attrList[start + k].fRTLForce || (scriptItems[i].analysis.fRTL != scriptItems[i].analysis.fLayoutRTL)) {
						attrList[start + k].fRTL = (scriptItems[i].analysis.state.uBIDILevel  % 2 == 1);
					}

					// A word stop on the last character, or just before a tag placeholder, is
					// removed.
					if (logAttrList[start + k].fWordStop) {
						if (start + k == logAttrList.Length - 1 || input[start + k + 1] == '￼') {
							logAttrList[start + k].fWordStop = false;
						}
					}
					if (start + k > 0) {
						// Word stops are added on the first punctuation after non-punctuation and
						// on the first non-space character after punctuation, so "x.y" stops at
						// both "." and "y".
						if (attrList[start + k].fPunct && !attrList[start + k - 1].fPunct) {
							logAttrList[start + k].fWordStop = true;
						}
					}
					if (start + k > 0) {
						if (!attrList[start + k].fPunct && !logAttrList[start + k].fWhiteSpace && attrList[start + k - 1].fPunct) {
							logAttrList[start + k].fWordStop = true;
						}
					}
					// Each tag placeholder is always a word stop.
					if (input[start + k] == '￼') {
						logAttrList[start + k].fWordStop = true;
					}
				}
			}

			// Start of the item being built; it advances past every cut, across script-item
			// boundaries.
			int itemStart = 0;

			for (int i = 0; i < (long)scriptItemCount; i++) {
				int start = scriptItems[i].iCharPos;
				int count = scriptItems[i + 1].iCharPos - start;

				ScriptProperties* currSP = sp[scriptItems[i].analysis.eScript];
				ScriptProperties* nextSP = sp[scriptItems[i + 1].analysis.eScript];

				Regex rgxDigitPunct = new Regex(@"[ \p{P}]*-[0-9]");

				for (int k = 0; k < count; k++) {
					int j = start + k;
					char c = input[j];
					char nc = (j < input.Length - 1 ? input[j + 1] : '\0');

                    if (c >= 0x590 && c <= 0x5ff)
                    {
						// Flags the '-' of a "[spaces/punctuation]-digit" run that directly
						// follows the character. Example: the char at j = 0 followed by " -5"
						// matches at 1 with length 3, so index 2 (the '-') gets fHebrewMinus.
						Match m = rgxDigitPunct.Match(input, j + 1);
						if (m.Success && m.Index == j + 1) {
							attrList[j + m.Length - 1].fHebrewMinus = true;
						}
					}

					// Cuts an item after j at the end of text, around tags, tabs, CR, paragraph
					// and direction marks, around whitespace, at complex script edges, direction
					// or font changes, Hebrew minus, CJK breaks and soft breaks. "ab c" becomes
					// "ab", " ", "c". The end-of-text test comes first, so j + 1 is never read
					// past the arrays.
					if ((j == input.Length - 1) || c == '￼' || nc == '￼' || c == '\t' || nc == '\t' || c == '\r'
						|| nc == '\r' || c == '\u2029' || nc == '\u2029' || c == '\u200e' || nc == '\u200e' || c == '\u200f' || nc == '\u200f'
						|| logAttrList[j].fWhiteSpace || logAttrList[j + 1].fWhiteSpace || (k == count - 1 && currSP->fComplex) || (k == count - 1 && nextSP->fComplex) 
						|| attrList[j].fRTL != attrList[j + 1].fRTL || attrList[j].fHebrewMinus ||
						((attrList[j].fCJKBreak || attrList[j+1].fCJKBreak) && !attrList[j].fCJK_OP && !attrList[j + 1].fCJK_CL) ||
						(currSP->fNeedsWordBreaking && logAttrList[j + 1].fSoftBreak) || attrList[j].fontKey != attrList[j + 1].fontKey) 
						{
						// Tab and CR items keep the neutral control analysis; all other items
						// start from their script item's analysis.
						ScriptAnalysis sa = _ctrlSA;
						switch (c) {
							case '\t':
							case '\r':
								break;

							default:
								sa = scriptItems[i].analysis;
								// An fHebrewMinus character closes an item that is forced to BiDi level 1
								// (RTL).
								if (attrList[j].fHebrewMinus) {
									attrList[itemStart].fRTL = true;
									sa.state.uBIDILevel = 1;
									sa.fRTL = ((sa.state.uBIDILevel % 2) == 1);
									sa.fLayoutRTL = ((sa.state.uBIDILevel % 2) == 1);
								} else {
									// Items are level 1 when their first character is RTL.
									// Otherwise they are level 2 in an RTL paragraph and level 0
									// in an LTR one, so layout and rendering agree with the stored
									// direction.
									sa.state.uBIDILevel = attrList[itemStart].fRTL ? (ushort)1 : ((ushort)(RTL ? 2 : 0));
									sa.fRTL = ((sa.state.uBIDILevel % 2) == 1);
									sa.fLayoutRTL = ((sa.state.uBIDILevel % 2) == 1);
								}
								break;
						}

						// The item covers itemStart through j inclusive, e.g. itemStart 4 and j 7
						// give a four-character item at position 4.
						Item item = new Item(itemStart, input.Substring(itemStart, j - itemStart + 1), sa, attrList, logAttrList, tags);
						_itemList.Add(item);
						itemStart = j + 1;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Itemizes a single space with the current control and state to obtain a neutral analysis.
		/// Two slots are allocated because ScriptItemize also writes a terminating entry.
		/// </summary>
		private void _InitCtrlAnalysis()
		{
			string s = " ";
			ScriptItem[] si = new ScriptItem[2];
			uint itemCount = 0;
			UniScribe.ScriptItemize(s, s.Length, si.Length, ref _sc, ref _ss, si, ref itemCount);
			_ctrlSA = si[0].analysis;
		}

		/// <summary>
		/// Empty input produces no items and counts as success. Items are appended, so callers
		/// clear the list first when rebuilding.
		/// </summary>
		private bool _UniscribeAnalyze(string input, Attr[] attrs, InlineObject[] tags)
		{
			if (input.Length == 0) {
				return true;
			}

			if (!_BuildMergedItemList(input, attrs, tags))
			{
				// Couldn't analyze
				return false;
			}
			return true;
		}
		#endregion

		#region Editing
		/// <summary>
		/// Finds the item range a replacement of [start, end) must re-analyze and the surrounding
		/// text to carry over. The range is widened backwards and forwards by whole items until a
		/// strong bidi character has been seen and the edge item's level matches the base level (1
		/// for RTL, 0 for LTR). endItem is exclusive, and prefix/suffix hold the untouched text of
		/// the edge items.
		/// </summary>
		private void _GetEmbeddingData(int start, int end,
			out string prefix, out string suffix,
			out List<Attr> attrPrefix, out List<Attr> attrSuffix,
			out List<InlineObject> tagPrefix, out List<InlineObject> tagSuffix,
			out int startItem, out int endItem)
		{
			Item item = null;
			prefix = "";
			attrPrefix = new List<Attr>();
			tagPrefix = new List<InlineObject>();
			suffix = "";
			attrSuffix = new List<Attr>();
			tagSuffix = new List<InlineObject>();
			startItem = 0;
			endItem = _itemList.Count;

			// Inserting at the end of non-empty content starts both item indices past the last
			// item. Empty content returns with everything empty.
			if (start == ContentSize) {
				if (start == 0)
					return;
				startItem = _itemList.Count;
				endItem = _itemList.Count;
			} else {
				bool lefSide = false;
				bool rightSide = false;
				// One scan locates the items holding start and end and stops once both are found.
				// An end at ContentSize lies in no item and leaves endItem at the item count.
				for (int i = 0; i < _itemList.Count; i++) {
					item = _LogicalItem(i);
					if (start >= item.Pos && start < item.Pos + item.Len) {
						lefSide = true;
						startItem = i;
						if (rightSide)
							break;
					}
					if (end >= item.Pos && end < item.Pos + item.Len) {
						rightSide = true;
						endItem = i + 1;
						if (lefSide)
							break;
					}
				}
			}

			byte rtlBIDI = (byte)((RTL) ? 1 : 0);
			bool strong = false;

			if (startItem != _itemList.Count) {
				item = _LogicalItem(startItem);
				prefix = item.Text.Substring(0, start - item.Pos);
				attrPrefix = new List<Attr>(item.AttrList()).GetRange(0, start - item.Pos);
				if (item.IsTag && 0 < prefix.Length) {
					InlineObject tag = item.ItemTag.Clone() as InlineObject;
					tag.Pos = 0;
					tagPrefix.Add(tag);
				}
				for (int m = 0; m < attrPrefix.Count; m++) {
					Attr a = attrPrefix[m];
					strong = a.fBidiStrong;
					if (strong)
						break;
				}
			}
			// startItem == Count short-circuits on !strong before item is read, so the null item
			// is never dereferenced.
			while (startItem > 0 && (!strong || item.BIDI != rtlBIDI)) {
				item = _LogicalItem(startItem - 1);
				prefix = item.Text + prefix;
				List<Attr> attrTemp = new List<Attr>(item.AttrList());
				attrTemp.AddRange(attrPrefix);
				attrPrefix = attrTemp;
				// Prefix tags are relative to the prefix start, so prepending an item shifts the
				// tags already collected by its length.
				for (int k = 0; k < tagPrefix.Count; k++) {
					InlineObject tag = tagPrefix[k];
					tag.Pos += item.Len;
					tagPrefix[k] = tag;
				}
				if (item.IsTag) {
					InlineObject tag = item.ItemTag.Clone() as InlineObject;
					tag.Pos = 0;
					tagPrefix.Add(tag);
				}
				if (!strong) {
					for (int m = 0; m < item.Len; m++) {
						Attr a = item.Attr(m);
						strong = a.fBidiStrong;
						if (strong)
							break;
					}
				}
				--startItem;
			}

			// With an end at ContentSize nothing follows, so no suffix is built.
			if (end != ContentSize) {
				item = _LogicalItem(endItem - 1);
				suffix = item.Text.Substring(end - item.Pos);
				attrSuffix = new List<Attr>(item.AttrList()).GetRange(end - item.Pos, item.Pos + item.Len - end);
				if (item.IsTag && 0 < suffix.Length) {
					InlineObject tag = item.ItemTag.Clone() as InlineObject;
					tag.Pos = suffix.Length - 1;
					tagSuffix.Add(tag);
				}
				strong = false;
				for (int m = 0; m < attrSuffix.Count; m++) {
					Attr a = attrSuffix[m];
					strong = a.fBidiStrong;
					if (strong) {
						break;
					}
				}
				// Appends whole following items until a strong character is found and the item
				// level matches the base level; each tag gets its index within the growing suffix.
				while (endItem < _itemList.Count && (!strong || item.BIDI != rtlBIDI)) {
					item = _LogicalItem(endItem);
					suffix = suffix + item.Text;
					attrSuffix.AddRange(new List<Attr>(item.AttrList()));
					if (item.IsTag) {
						InlineObject tag = item.ItemTag.Clone() as InlineObject;
						tag.Pos = suffix.Length - 1;
						tagSuffix.Add(tag);
					}
					if (!strong) {
						for (int k = 0; k < item.Len; k++) {
							strong = item.Attr(k).fBidiStrong;
							if (strong) {
								break;
							}
						}
					}
					++endItem;
				}
			}
		}

		private bool _CheckItemListIntegrity()
		{
			int pos = 0;
			for (int i = 0; i < _itemList.Count; i++) {
				if (_itemList[i].Pos != pos) {
					return false;
				}
				pos += _itemList[i].Len;
			}
			return true;

		}

		/// <summary>
		/// Swaps items [startItem, endItem) for newItems, whose positions are 0-based. The new
		/// items are moved to the old range's start, and items after the range shift by the length
		/// difference. The removed items are rebased to 0 and returned for the undo record.
		/// Spelling queues are updated before newly queued items are sent.
		/// </summary>
		private List<Item> _ReplaceItems(List<Item> newItems, int startItem, int endItem, int newCaretPos)
		{
			int contSize = ContentSize;
			int oldPos = contSize;
			if (startItem < _itemList.Count) {
				oldPos = _LogicalItem(startItem).Pos;
			}
			int oldEnd = contSize;
			if (endItem < _itemList.Count) {
				oldEnd = _LogicalItem(endItem).Pos;
			}
			int ctrlTextLength = (newItems.Count == 0) ? 0 : (newItems[newItems.Count - 1].Pos + newItems[newItems.Count - 1].Len);
			// Length difference of the edit: replacing the span 10..15 with 8 characters of new
			// items shifts every following item and its tag by +3.
			int newContSize = ctrlTextLength - (oldEnd - oldPos);
			for (int i = endItem; i < _itemList.Count; i++) {
				Item item = _LogicalItem(i);
				item.Pos += newContSize;
				if (item.IsTag)
					item.ItemTag.Pos += newContSize;
			}
			for (int i = 0; i < newItems.Count; i++) {
				Item item = newItems[i];
				item.Pos += oldPos;
				if (item.IsTag)
					item.ItemTag.Pos += oldPos;
			}
			// Old items are rebased so their first item has Pos 0, the same form the new items
			// arrive in, which lets Undo pass them straight back in.
			List<Item> oldItems = new List<Item>(_itemList.GetRange(startItem, endItem - startItem));
			if (0 != oldItems.Count) {
				int deltaPos = oldItems[0].Pos;
				for (int i = 0; i < oldItems.Count; i++) {
					Item item = oldItems[i];
					item.Pos -= deltaPos;
					if (item.IsTag)
						item.ItemTag.Pos -= deltaPos;
				}
			}
			_itemList.RemoveRange(startItem, endItem - startItem);
			_itemList.InsertRange(startItem, newItems);
			// Removed items leave all spelling queues, so late results for them are ignored by
			// ProcessSpellingResults.
			foreach (Item item in oldItems) {
				_toBeAnalyzed.Remove(item._ID);
				_waitForCaret.Remove(item._ID);
				_waitForResult.Remove(item._ID);
			}
			// Only new items with real text are queued: not single spaces, tags or tracked-change
			// items.
			foreach (Item item in newItems) {
				if (" " != item.Text && !item.IsTag && !item.Tracked) {
					_toBeAnalyzed[item._ID] = item;	// could only be inserted or deleted
				}
			}
			// Spelling-complete is checked before sending, so it can fire when the edit left every
			// queue empty.
			_CheckSpellingComplete();
			SendForSpelling(newCaretPos);
			return oldItems;
		}

		/// <summary>
		/// Maps a position in the text without deleted characters to the tracked text. Each deleted
		/// character met before reaching pos pushes pos one further. With characters 1 and 2
		/// deleted, effective 2 becomes tracked 4.
		/// </summary>
		internal int _Effective2Tracked(int pos)
		{
			for (int i = 0; i < _itemList.Count; i++) {
				Item item = _LogicalItem(i);
				for (int k = 0; k < item.Len; k++) {
					if (item.Pos + k == pos) {
						return pos;
					}
					if (item.Attr(k).deleted) {
						pos++;
					}
				}
			}
			return pos;
		}

		/// <summary>
		/// Inverse mapping: subtracts the deleted characters before pos, so tracked 4 with
		/// characters 1 and 2 deleted gives 2.
		/// </summary>
		internal int _Tracked2Effective(int pos)
		{
			int del = 0;
			for (int i = 0; i < _itemList.Count; i++) {
				Item item = _LogicalItem(i);
				for (int k = 0; k < item.Len; k++) {
					if (item.Pos + k < pos && item.Attr(k).deleted) {
						del++;
					}
				}
			}
			return pos - del;
		}

		/// <summary>
		/// Replaces the sorted range [start, end) with newText and returns the caret position after
		/// the edit. The changed area is re-analyzed with its bidi context in a temporary instance,
		/// and the result is spliced in. An undo record is raised through RaiseUndoRedoChanged.
		/// </summary>
		public int Replace(int start, int end, string newText, Attr[] newAttrs, InlineObject[] newTags, bool trackChanges)
		{
			bool swapped = end < start;
			if (swapped) {
				int temp = end;
				end = start;
				start = temp;
			}
			// With tracking on, the replaced span is kept ahead of the new text as tracked-deleted
			// text. Characters that were themselves tracked insertions are dropped, and the new
			// characters are flagged inserted. Replacing plain "ab" with "X" therefore yields
			// "abX" with "ab" deleted and "X" inserted.
			if (trackChanges) {
				StringBuilder prefix;
				List<Attr> a;
				List<InlineObject> b;
				_GetContentFromTo(start, end, out prefix, out a, out b);
				_RemoveInserted(ref prefix, ref a, ref b);

				newText = prefix.ToString() + newText;

				int count = a.Count;
				// Null attributes for the new text default to plain formatting for its own length,
				// excluding the kept prefix.
				a.AddRange(newAttrs ?? Attr.DefaultFormatting(newText.Length - prefix.Length));
				newAttrs = a.ToArray();
				for (int j = 0; j < newAttrs.Length; j++) {
					if (j >= count) {
						newAttrs[j].inserted = true;
					}
				}
				foreach (InlineObject tag in newTags ?? new InlineObject[0]) {
					tag.Pos += prefix.Length;
				}
				b.AddRange(newTags ?? new InlineObject[0]);
				newTags = b.ToArray();
			}

			// A reversed range leaves the caret at start. Otherwise it goes after the inserted
			// text, including any kept deleted prefix: 3 + 3 = 6 in the "abX" case.
			int caretPostMove = (swapped) ? 0 : newText.Length;
			string outerPrefix;
			string outerSuffix;
			int innerStartItem;
			int innerEndItem;
			List<Attr> outerAttrPrefix;
			List<Attr> outerAttrSuffix;
			List<InlineObject> innerTagPrefix;
			List<InlineObject> innerTagSuffix;
			// Widens the edit to the bidi-complete item range and gets the untouched text around
			// it.
			_GetEmbeddingData(start, end, out outerPrefix, out outerSuffix, out outerAttrPrefix, out outerAttrSuffix, out innerTagPrefix, out innerTagSuffix, out innerStartItem, out innerEndItem);
			List<InlineObject> allTags = new List<InlineObject>(innerTagPrefix);
			if (null != newTags) {
				foreach (InlineObject tag in newTags) {
					tag.Pos += outerPrefix.Length;
					allTags.Add(tag);
				}
			}
			// Suffix tags are relative to the suffix, so they move by the prefix plus the new text
			// length.
			for (int i = 0; i < innerTagSuffix.Count; i++) {
				InlineObject tag = innerTagSuffix[i].Clone() as InlineObject;
				tag.Pos += outerPrefix.Length + newText.Length;
				allTags.Add(tag);
			}
			string fullText = outerPrefix + newText + outerSuffix;
			List<Attr> fullAttrList = new List<Attr>(outerAttrPrefix);
			if (newAttrs != null) {
				fullAttrList.AddRange(newAttrs);
			} else {
				fullAttrList.AddRange(Attr.DefaultFormatting(newText.Length));
			}
			fullAttrList.AddRange(outerAttrSuffix);
			// Spell-check and second underline flags are cleared across the whole rebuilt span;
			// spelling re-marks it after re-analysis.
			for (int i = 0; i < fullAttrList.Count; i++) {
				Attr a = fullAttrList[i];
				a.curly1 = false;
				a.curly2 = false;
				fullAttrList[i] = a;
			}

			byte Rtl = (byte)(RTL ? 1 : 0);
			// The temporary instance shares fonts and options and produces items with positions
			// from 0. No callbacks are attached to it, so its own selection setup raises nothing.
			UniscribeData ctrlDataSegment = new UniscribeData(fullText, fullAttrList.ToArray(), allTags.ToArray(), _uscFonts, Rtl, _CJK, _options);
			// Clones are taken before _ReplaceItems moves the new items to their final positions,
			// so the undo record keeps 0-based copies.
			List<Item> clonedItemListSegment = new List<Item>();
			for (int i = 0; i < ctrlDataSegment._itemList.Count; i++) {
				clonedItemListSegment.Add(ctrlDataSegment._LogicalItem(i).Clone() as Item);
			}
			List<Item> oldItems = _ReplaceItems(ctrlDataSegment._itemList, innerStartItem, innerEndItem, start + caretPostMove);

			// Records the first item index, the caret before and after, the new items and the
			// removed items.
			EditItem undoItem = new EditItem(innerStartItem, InsPos(), start + caretPostMove, clonedItemListSegment, oldItems);
			if (RaiseUndoRedoChanged != null) {
				RaiseUndoRedoChanged(undoItem);
			}

			return start + caretPostMove;
		}

		/// <summary>
		/// Restores the items removed by a Replace, using a clone of the record, and returns the
		/// caret from before the edit. It swaps out NewList.Count items at item index Pos, so the
		/// list must be in the state right after that edit. Any other record type throws.
		/// </summary>
		public int Undo(IUndoRedo urItem)
		{
			if (urItem.GetType() != typeof(EditItem)) throw new InvalidCastException("Invalid undo-redo type");
			EditItem item = (urItem as EditItem).Clone() as EditItem;
			if (item == null) return InsPos();	// paranoic, impossible
			_ReplaceItems(item.OldList, item.Pos, item.Pos + item.NewList.Count, item.CaretBefore);
			return item.CaretBefore;
		}

		/// <summary>
		/// Mirror of Undo: puts the new items back in place of OldList.Count items and returns the
		/// caret after the edit.
		/// </summary>
		public int Redo(IUndoRedo urItem)
		{
			if (urItem.GetType() != typeof(EditItem)) throw new InvalidCastException("Invalid undo-redo type");
			EditItem item = (urItem as EditItem).Clone() as EditItem;
			if (item == null) return InsPos();	// paranoic, impossible
			_ReplaceItems(item.NewList, item.Pos, item.Pos + item.OldList.Count, item.CaretAfter);
			return item.CaretAfter;
		}

		/// <summary>
		/// Regenerates each tag's image from the current options, for example after colors change.
		/// </summary>
		public void ReColorTags()
		{
			foreach (Item i in _itemList) {
				if (i.IsTag) {
					i.ItemTag.ReCreateImage(_options);
				}
			}
		}
		#endregion

		#region Renderer helper functions

		/// <summary>
		/// True for an item consisting only of the paragraph separator, which the analysis always
		/// cuts into its own item.
		/// </summary>
		bool _ParagraphSeparator(int i)
		{
			if (_itemList.Count == 0 && i == 0) return false;
			return (_itemList[i].Text == "\u2029");
		}

		/// <summary>
		/// True only for a single-space item between two non-space items, never first or last.
		/// Render lets such an item overflow the line width.
		/// </summary>
		bool _SingleSpaceItem(int i)
		{
			if (_itemList.Count == 0 && i == 0) return false;
			if (_itemList[i].Text != " ") return false;
			if (i == 0 || _itemList[i - 1].Text == " ") return false;
			if (i == _itemList.Count -1 || _itemList[i + 1].Text == " ") return false;
			return true;
		}

		/// <summary>
		/// Disposes any existing ellipsis image and, when trunc is set, builds a new one. "..." is
		/// drawn in the default font and text color, sized to the measured string width and one
		/// line high.
		/// </summary>
		internal void CreateTruncBmp(bool trunc)
		{
			if (null != _bmpTrunc) { _bmpTrunc.Dispose(); _bmpTrunc = null; }

			if (trunc) 
			{
				UniscribeFont f = _uscFonts[Attr.Default.fontKey];
				string text = "...";
				// A 1-pixel bitmap exists only to obtain a Graphics for measuring; it is replaced
				// by the correctly sized one.
				_bmpTrunc = new Bitmap(1, f.LineHeight());
				Graphics G = Graphics.FromImage(_bmpTrunc);
				int W;
				try 
				{
					SizeF Sz = G.MeasureString(text, f.font);
					W = (int)Math.Round(Sz.Width);
				} 
				finally { if (null != G) G.Dispose(); }

				_bmpTrunc.Dispose();
				_bmpTrunc = new Bitmap(W, f.LineHeight());

				Graphics G2 = Graphics.FromImage(_bmpTrunc);
				try 
				{
					using (SolidBrush b = new SolidBrush(_options.GetColor(EditBoxColors.Text)))
					{
						G2.DrawString(text, f.font, b, 0f, 0f);
						// In RTL the ellipsis is mirrored so it reads toward the left edge.
						if (RTL) _bmpTrunc.RotateFlip(RotateFlipType.RotateNoneFlipX);
					}
				} 
				finally { if (null != G2) G2.Dispose(); }
			}
		}
		#endregion

		#region Spelling related functions
		/// <summary>
		/// Queues every item for spelling when reset is set, otherwise only items whose underline
		/// is dirty. Their spelling underline is cleared first. Nothing is sent until
		/// SendForSpelling.
		/// </summary>
		public void CollectAllForSpelling(bool reset)
		{
			foreach (Item item in _itemList) {
				if (reset || item.CurlyDirty) {
					item.Curly1 = false;
					if (" " != item.Text && !item.IsTag && !item.Tracked) {
						_toBeAnalyzed[item._ID] = item;
					}
				}
			}
		}

		/// <summary>
		/// The caret touches an item when it lies anywhere from its start to just past its end. For
		/// Pos 4 and Len 5, carets 4 through 9 interfere. Caret 0 never interferes, which is why
		/// SendForSpelling's default sends everything.
		/// </summary>
		private bool _CaretInterferes(Item item, int caretPos)
		{
			return caretPos != 0 && caretPos >= item.Pos && caretPos <= item.Pos + item.Len;
		}

		/// <summary>
		/// This function checks if some of the remaining items from the previous analysis
		/// has to be sent to spelling (when user moved the caret away)
		/// </summary>
		public void CheckCaretInterference(int caretPos)
		{
			if (null == AnalyzeSpelling) {
				return;
			}
			List<SpellingItem> itemsToAnalyze = new List<SpellingItem>();
			List<int> itemsToStartAnalysis = new List<int>();

			// Held items the caret no longer touches move to the result queue and are sent
			// together in one batch.
			foreach (Item item in _waitForCaret.Values) {
				if (!_CaretInterferes(item, caretPos)) {
					itemsToAnalyze.Add(new SpellingItem(item._ID, item.Text));
					_waitForResult[item._ID] = item;
					itemsToStartAnalysis.Add(item._ID);
				}
			}
			foreach (int ID in itemsToStartAnalysis) {
				_waitForCaret.Remove(ID);
			}
			if (itemsToAnalyze.Count > 0) {
				AnalyzeSpelling(itemsToAnalyze.ToArray());
			}
		}

		/// <summary>
		/// This function sends whatever possible to be analyzed from the _toBeAnalyzed
		/// list. 
		/// </summary>
		public void SendForSpelling(int caretPos = 0)
		{
			if (null == AnalyzeSpelling) {
				return;
			}

			List<SpellingItem> itemsToAnalyze = new List<SpellingItem>();
			// Each queued item is either held while the caret touches it or sent; the to-analyze
			// queue is emptied either way.
			foreach (Item item in _toBeAnalyzed.Values) {
				if (_CaretInterferes(item, caretPos)) {
					_waitForCaret[item._ID] = item;
				} else {
					itemsToAnalyze.Add(new SpellingItem(item._ID, item.Text));
					_waitForResult[item._ID] = item;
				}
			}
			if (itemsToAnalyze.Count > 0) {
				AnalyzeSpelling(itemsToAnalyze.ToArray());
			}
			_toBeAnalyzed.Clear();
		}

		/// <summary>
		/// This function sends the remaining items from the previous analysis to the analyzer.
		/// It is recommended to call at any time the editbox loses focus: eg. dialog appears etc...
		/// </summary>
		public void SendRemainingForSpelling()
		{
			if (null == AnalyzeSpelling) {
				return;
			}

			List<SpellingItem> itemsToAnalyze = new List<SpellingItem>();
			// Sends both pending queues regardless of the caret and empties them; everything then
			// waits only for results.
			foreach (Item item in _toBeAnalyzed.Values) {
				itemsToAnalyze.Add(new SpellingItem(item._ID, item.Text));
				_waitForResult[item._ID] = item;
			}
			foreach (Item item in _waitForCaret.Values) {
				itemsToAnalyze.Add(new SpellingItem(item._ID, item.Text));
				_waitForResult[item._ID] = item;
			}
			if (itemsToAnalyze.Count > 0) {
				AnalyzeSpelling(itemsToAnalyze.ToArray());
			}
			_toBeAnalyzed.Clear();
			_waitForCaret.Clear();
		}

		/// <summary>
		/// Drops all spelling underlines and all three queues, so results still in flight are
		/// ignored.
		/// </summary>
		public void StopSpelling()
		{
			// remove all spelling underlines
			foreach (Item item in _itemList) {
				item.Curly1 = false;
			}
			_waitForCaret.Clear();
			_waitForResult.Clear();
			_toBeAnalyzed.Clear();
		}

		/// <summary>
		/// Marks items reported with errors and removes every answered ID from the result queue,
		/// ignoring IDs not awaited. Returns true only when an underline newly appeared.
		/// </summary>
		public bool ProcessSpellingResults(SpellingResult[] results)
		{
			bool modified = false;
			foreach (SpellingResult r in results) {
				if (_waitForResult.ContainsKey(r.ItemID)) {
					if (r.SpellingError) {
						Item item = _waitForResult[r.ItemID];
						modified |= !item.Curly1;
						item.Curly1 = true;
					}
					_waitForResult.Remove(r.ItemID);
				}
			}
			_CheckSpellingComplete();
			return modified;
		}

		/// <summary>
		/// True once no item is queued, held for the caret, or awaiting a result.
		/// </summary>
		public bool AllItemsSpellChecked
		{
			get { return (0 == _toBeAnalyzed.Count && 0 == _waitForCaret.Count && 0 == _waitForResult.Count); }
		}

		private void _CheckSpellingComplete()
		{
			if (null != RaiseSpellingComplete && AllItemsSpellChecked)  {
				RaiseSpellingComplete();
			}
		}
		#endregion

		#region Dragging
		/// <summary>
		/// Hit-tests tag items with a tolerance of 2/5 of the line height, e.g. 8 pixels at line
		/// height 20, and returns the first matching tag's position or -1.
		/// </summary>
		internal bool IsTagUnder(int clientX, int clientY, out int pos)
		{
			foreach (Item item in _itemList)
			{
				if (item.IsTag && item.ContainsXY(clientX, clientY, 2 * _lineHeight / 5))
				{
					pos = item.ItemTag.Pos;
					return true;
				}
			}
			pos = -1;
			return false;
		}

		/// <summary>
		/// Decides whether a press at the point can start a drag and returns the content to drag
		/// with deleted characters removed. The selection is dragged when the point is inside it.
		/// Otherwise a single un-numbered tag is dragged when the point is on it. Returns false
		/// outside the rendered area.
		/// </summary>
		internal bool Draggable(int clientX, int clientY, out StringBuilder text, out List<Attr> attrs, out List<InlineObject> tags, out int dragStart, out int dragEnd)
		{
			text = new StringBuilder();
			attrs = new List<Attr>();
			tags = new List<InlineObject>();
			dragStart = -1;
			dragEnd = -1;
			if (!_bounds.Contains(clientX, clientY)) {
				return false;
			}
			int snapX;
			int snapY;
			bool pointedRTL;
			bool lineEnd;
			int offset = this.XYToOffset(clientX, clientY, out snapX, out snapY, out lineEnd, out pointedRTL);
			// snap down
			if (pointedRTL) {
				// When the snapped caret lies after the pointer in the pointed item's reading
				// direction, the offset steps back one character so it names the character under
				// the pointer.
				if (snapX < clientX) {
					offset = PrevChar(offset);
				}
			} else {
				if (snapX > clientX) {
					offset = PrevChar(offset);
				}
			}
			// drag from the selection
			dragStart = _sBase;
			dragEnd = _sInsertion;
			int swape;
			if (dragEnd < dragStart) {
				swape = dragEnd;
				dragEnd = dragStart;
				dragStart = swape;
			}
			// The selection is dragged only when the pointer is strictly inside it, and not on a
			// line-end position.
			if (HasSelection() && offset >= dragStart && offset < dragEnd && !lineEnd) {
				_GetContentFromTo(dragStart, dragEnd, out text, out attrs, out tags);
				_RemoveDeleted(ref text, ref attrs, ref tags);
				return text.Length != 0;
			}
			// drag from short tag
			int itemIX;
			int charIX;
			// A pointer beyond the last item has no tag to drag.
			this._FindItemAndChar(offset, out itemIX, out charIX);
			if (itemIX == _itemList.Count) {
				return false; 
			}
			Item item = _LogicalItem(itemIX);
			if (!item.IsTag) {
				return false;
			}
			// Numbered tags are never dragged on their own.
			if (item.ItemTag.Numbered){
				return false;
			}
			int tagpos;
			if (!IsTagUnder(clientX, clientY, out tagpos)) {
				return false;
			}
			// The tag hit by the tolerant hit test must be the one at the snapped offset, so a
			// nearby tag does not start a drag.
			if (tagpos != offset) {
				return false;
			}
			_GetContentFromTo(offset, offset + 1, out text, out attrs, out tags);
			_RemoveDeleted(ref text, ref attrs, ref tags);
			dragStart = offset;
			dragEnd = offset + 1;
			return text.Length != 0;
		}
		#endregion
	}
}
