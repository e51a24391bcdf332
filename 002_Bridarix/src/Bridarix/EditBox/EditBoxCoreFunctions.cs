/*
 * Holds the editor's content operations and the helpers around them. Every edit funnels into
 * _Replace, which keeps the per-character highlight list aligned with the text and stores the
 * snapshot that _RaiseUndoRedoChanged turns into an HLEditItem. Only after that does the layout
 * edit the text, and Undo and Redo replay those items. Public positions are effective, with
 * tracked-deleted text left out, and are converted to tracked positions before use. The file also
 * handles spelling and grammar results arriving from another thread, error and highlight lookups
 * under a screen point, case toggling and word moves, scrolling, focus, and drag, drop and tag
 * insertion through two nested helpers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Bridarix.Utils;
using Bridarix.Utils.Application;
using System.Diagnostics;
using MemoQ.CoreStructures;
using MemoQ.CoreStructures.RowDecorations;
using System.Drawing;

namespace Bridarix.EditBox
{
    partial class EditBoxCore
    {
        #region structures

        /// <summary>
        /// Undo item pairing a layout edit with the highlight entries it replaced. At HLStart, Undo
        /// swaps newHLs back for oldHLs and Redo does the reverse. Mark and DisplayText pass
        /// through to the inner edit.
        /// </summary>
        internal class HLEditItem : IUndoRedo, ICloneable
        {
            internal Uniscribe.EditItem inner;
            internal int HLStart;
            internal List<HLObject> oldHLs;
            internal List<HLObject> newHLs;
            internal HLEditItem(Uniscribe.EditItem inner, int HLStart, List<HLObject> oldHLs, List<HLObject> newHLs)
            {
                this.inner = inner;
                this.HLStart = HLStart;
                this.oldHLs = oldHLs;
                this.newHLs = newHLs;
            }
            public bool Mark
            {
                get
                {
                    return inner.Mark;
                }
                set
                {
                    inner.Mark = value;
                }
            }
            public string DisplayText
            {
                get
                {
                    return inner.DisplayText;
                }
                set
                {
                    inner.DisplayText = value;
                }
            }
            public string Text
            {
                get
                {
                    return inner.Text;
                }
            }
            public object Clone()
            {
                // Clones the inner edit and both highlight lists, so the copy shares none of them.
                return new HLEditItem(inner.Clone() as Uniscribe.EditItem, HLStart, HLObject.CloneList(oldHLs), HLObject.CloneList(newHLs));
            }
        }
        #endregion

        #region helpers
        #region spelling
        internal void SpellcheckRemainingItems()
        {
            // Needs a provider. When everything is checked or there is no content,
            // SpellingComplete is raised directly once grammar is done too; otherwise the
            // remaining items are sent.
            if (_spellingProvider == null)
                throw new InvalidOperationException("SpellcheckRemainingItems: no spelling provider");
            if (_uscdata == null || _uscdata.AllItemsSpellChecked)
            {
                if (SpellingComplete != null && GrammarChecked)
                {
                    try
                    {
                        SpellingComplete(_superC);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Instance.ProcessException(ex);
                    }
                }
            }
            else
            {
               if (_uscdata != null)                     
                    _uscdata.SendRemainingForSpelling();
            }
        }

        internal bool AllItemsSpellChecked
        {
            get
            {
                // No content counts as fully spell-checked, but grammar must still be checked.
                return (_uscdata == null || _uscdata.AllItemsSpellChecked) && GrammarChecked;
            }
        }

        /// <summary>
        /// Runs on the UI thread through ResultsReady. Grammar results count only when their id is
        /// the latest request's, so results for older text are ignored. Each error range is marked
        /// in effective positions.
        /// </summary>
        private void handleResultsReady(SpellingResult[] results, GrammarResult grammarResult)
        {
            if (_uscdata != null)
            {
                if (_uscdata.ProcessSpellingResults(results))
                    _ToDraw = true;

                if (grammarResult != null && grammarResult.ItemID == _grammarID)
                {
                    if (grammarResult.Errors != null)
                    {
                        foreach (GrammarErrorRange err in grammarResult.Errors)
                        {
                            SetRangeCurly2(err.Start, err.Start + err.Length, true);
                            _ToDraw = true;
                        }
                    }
                    // Setting it raises SpellingComplete when spelling is done as well.
                    GrammarChecked = true;
                }
                if (_ToDraw)
                    _superC.Invalidate();
            }
        }

        /// <summary>
        /// May be called from another thread. It waits for the control's handle, sleeping 1, 2, 4
        /// and so on up to 128 ms, at most 255 ms in all. It then invokes the handler on the UI
        /// thread. Results are dropped when the control is disposed or never created, and an
        /// InvalidOperationException from Invoke ends the call.
        /// </summary>
        internal void ResultsReady(SpellingResult[] results, GrammarResult grammarResult)
        {
            if (_superC.IsDisposed)
                return;
            try
            {
                for (int sleepTime = 1; !_superC.Created && sleepTime <= 128; sleepTime *= 2)
                    System.Threading.Thread.Sleep(sleepTime);
                if (_superC.Created && !_superC.IsDisposed)
                    _superC.Invoke(new HandleResultsReadyDelegate(handleResultsReady), results, grammarResult);
            }
            catch (InvalidOperationException) { }
        }

        private delegate void HandleResultsReadyDelegate(SpellingResult[] results, GrammarResult grammarResult);

        internal event SpellingCompleteDelegate SpellingComplete;

        internal void RaiseSpellingComplete()
        {
            if (SpellingComplete != null && AllItemsSpellChecked)
                try
                {
                    SpellingComplete(_superC);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Instance.ProcessException(ex);
                }
        }

        /// <summary>
        /// Clearing it removes all grammar marks and redraws; setting it raises SpellingComplete
        /// when spelling is done too.
        /// </summary>
        private bool GrammarChecked
        {
            get
            {
                return _grammarChecked;
            }
            set
            {
                _grammarChecked = value;
                if (!_grammarChecked)
                {
                    if (_uscdata != null)
                    {
                        _SetRangeCurly2(0, _ContentSize, false);
                        _ToDraw = true;
                        _superC.Invalidate();
                    }
                }
                else
                {
                    RaiseSpellingComplete();
                }
            }
        }

        /// <summary>
        /// Sends the effective text with an empty spelling list. Nothing is sent when the spelling
        /// flags came with the content, grammar is ignored once, or there is no provider with
        /// grammar. Each request gets the next id from the shared counter.
        /// </summary>
        internal void SendForGrammar(bool includesSpelling)
        {
            if (includesSpelling)
                return;
            if (_grammarIgnoreOnce)
                return;
            if (_spellingProvider == null)
                return;
            if (!_spellingProvider.HasGrammar())
                return;
            _grammarID = _nextGrammarID++;
            GrammarItem itemForGrammar = new GrammarItem(_grammarID, getContentEff().Text);
            SpellingItem[] spellDummy = new SpellingItem[0];
            _spellingProvider.Analyze(_super, spellDummy, itemForGrammar);
        }
        #endregion

        private void doKeySound()
        {
            if (KeySound != null)
                try
                {
                    KeySound();
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Instance.ProcessException(ex);
                }
        }
        #endregion

        #region misc
        internal MemoQ.CoreStructures.RowDecorations.CachedSpellingError GrammarErrorInPos(Point screenPos, ref Rectangle boundary)
        {
            // Reports the grammar run under the point, with start and length in layout positions.
            int start = -1, end = -1;
            if (errorInPos(screenPos, Uniscribe.Attr.Bits.curly2, ref start, ref end, ref boundary))
                return new MemoQ.CoreStructures.RowDecorations.CachedSpellingError(start, end - start, true);
            else
                return null;
        }

        internal MemoQ.CoreStructures.RowDecorations.CachedSpellingError SpellingErrorInPos(Point screenPos, out string word, ref Rectangle boundary)
        {
            // Like GrammarErrorInPos for spelling runs, also returning the run's effective text.
            word = null;
            int start = -1, end = -1;
            if (errorInPos(screenPos, Uniscribe.Attr.Bits.curly1, ref start, ref end, ref boundary))
            {
                word = _GetContentFromTo(start, end, true).Text;
                return new MemoQ.CoreStructures.RowDecorations.CachedSpellingError(start, end - start, false);
            }
            else
                return null;
        }

        /// <summary>
        /// The getter lists spelling runs, then grammar runs. The setter clears both kinds over the
        /// whole content and marks each given range in effective positions.
        /// </summary>
        internal CachedSpellingError[] SpellingErrors
        {
            get
            {
                List<CachedSpellingError> ret = new List<CachedSpellingError>();
                if (_uscdata != null)
                {
                    getSpellingGrammarRuns(ret, false);
                    getSpellingGrammarRuns(ret, true);
                }
                return ret.ToArray();
            }
            set
            {
                SetRangeCurly1(0, _ContentSize, false);
                SetRangeCurly2(0, _ContentSize, false);
                if (value != null)
                    foreach(CachedSpellingError val in value)
                        if (val.IsGrammar)
                            SetRangeCurly2(val.Start, val.Start + val.Length, true);
                        else
                            SetRangeCurly1(val.Start, val.Start + val.Length, true);
                _ToDraw = true;
                _superC.Invalidate();
            }
        }

        /// <summary>
        /// Turns the flag array into runs. Example: flags F, T, T, F, T give a run at 1 of length 2
        /// and a run at 4 of length 1, the last one closed after the loop.
        /// </summary>
        private void getSpellingGrammarRuns(List<CachedSpellingError> spellRuns, bool isGrammar)
        {
            bool[] curly = _uscdata.AttrBits(isGrammar ? Uniscribe.Attr.Bits.curly2 : Uniscribe.Attr.Bits.curly1, 0, int.MaxValue);
            int spellRunStart = -1;
            for (int i = 0; i != curly.Length; i++)
            {
                if (curly[i] && spellRunStart == -1)
                    spellRunStart = i;
                else if (!curly[i] && spellRunStart != -1)
                {
                    spellRuns.Add(new CachedSpellingError(spellRunStart, i - spellRunStart, isGrammar));
                    spellRunStart = -1;
                }

            }
            if (spellRunStart!=-1)
                spellRuns.Add(new CachedSpellingError(spellRunStart, curly.Length - spellRunStart, isGrammar));
        }

        /// <summary>
        /// Gives a string array of highlighted areas to other applications
        /// </summary>
        internal string[] GrHLList(Point screenPos)
        {
            // Returns the text list of the first item in the grammar highlight under the point, or
            // null when there is none or it is not a text list.
            if (_uscdata == null)
                return null;
            Point cp = _superC.PointToClient(screenPos);
            int newX, newY;
            bool bol;
            int o2 = _uscdata.XYToOffset(cp.X, cp.Y, out newX, out newY, out bol);
            if (_grHL.Count == 0)
                return null;
            if (o2 >= _grHL.Count)
                return null;
            HLObject ho = _grHL[o2];
            if (ho == null)
                return null;
            if (!(ho.ElementAt(0).Value is HLItemTextList))
                return null;
            return (ho.ElementAt(0).Value as HLItemTextList).List;
        }

        /// <summary>
        /// Gives a guid of topmost comment to other applications
        /// </summary>
        internal Guid TopMostCommentGuidAtPos(Point screenPos)
        {
            // Guid.Empty when there is no content or no highlight under the point.
            if (_uscdata == null)
                return Guid.Empty;
            Point cp = _superC.PointToClient(screenPos);
            int newX, newY;
            bool bol;
            int pos = _uscdata.XYToOffset(cp.X, cp.Y, out newX, out newY, out bol);
            if (_HL.Count == 0)
                return Guid.Empty;
            if (pos >= _HL.Count)
                return Guid.Empty;
            HLObject ho = _HL[pos];
            if (ho == null)
                return Guid.Empty;
            return ho.TopMostCommentGuid();
        }

        /// <summary>
        /// sets or clears the range's Curly1 flag
        /// </summary>
        /// <param name="effS"></param>
        /// <param name="effE"></param>
        /// <param name="set"></param>
        internal void SetRangeCurly1(int effS, int effE, bool set)
        {
            // Both ends are converted from effective to tracked positions.
            int s = _Effective2Tracked(effS);
            int e = _Effective2Tracked(effE);
            _SetRangeCurly1(s, e, set);
        }

        /// <summary>
        /// sets or clears the range's Curly2 flag
        /// </summary>
        /// <param name="effS"></param>
        /// <param name="effE"></param>
        /// <param name="set"></param>
        internal void SetRangeCurly2(int effS, int effE, bool set)
        {
            int s = _Effective2Tracked(effS);
            int e = _Effective2Tracked(effE);
            _SetRangeCurly2(s, e, set);
        }
        /// <summary>
        /// sets sets the range's AutoPick flag
        /// </summary>
        /// <param name="effS"></param>
        /// <param name="effE"></param>
        public void HLAutoPickItem(int effS, int effE)
        {
            // Sets the flag without activating its context highlight.
            SetRangeAutoPick(effS, effE, true, false);
        }

        /// <summary>
        /// clears all the AutoPick flags
        /// </summary>
        public void ClearAutoPickItems()
        {
            // Clears the flag from 0 to the content length.
            SetRangeAutoPick(0, _ContentSize, false, false);
        }

        /// <summary>
        /// turns on/off context highlighting of the AutoPick suggestions
        /// </summary>
        /// <param name="effS"></param>
        /// <param name="effE"></param>
        /// <param name="activate"></param>
        public void ActivateAutoPickItem(int effS, int effE, bool activate)
        {
            SetRangeAutoPick(effS, effE, true, activate);
        }
        internal void SetRangeAutoPick(int effS, int effE, bool set, bool active)
        {
            int s = _Effective2Tracked(effS);
            int e = _Effective2Tracked(effE);
            _SetRangeAutoPick(s, e, set, active);
        }


        #region helpers

        /// <summary>
        /// if the position under screenPos is in an error run, turns out its limits
        /// </summary>
        private bool errorInPos(Point screenPos, int curly12, ref int s, ref int e, ref Rectangle boundary)
        {
            if (_uscdata == null)
                return false;
            Point cp = _superC.PointToClient(screenPos);
            int newX, newY;
            bool bol;
            int pos = _uscdata.XYToOffset(cp.X, cp.Y, out newX, out newY, out bol);
            // Adds a zero-width rectangle one line high at the character's screen point to the
            // caller's boundary; an empty boundary starts fresh.
            Rectangle newRect = new Rectangle(_superC.PointToScreen(new Point(newX, newY)), new Size(0, _lineHeight));
            boundary = boundary == Rectangle.Empty ? newRect : Rectangle.Union(boundary, newRect);
            bool[] b = _uscdata.AttrBits(curly12, 0, int.MaxValue);
            if (b.Length == 0)
                return false;
            if (pos >= b.Length)
                return false;
            if (!b[pos])
                return false;
            // The run is widened both ways while the flag holds, with e exclusive. Example: flags
            // F, T, T, T, F and pos 2 give 1–4.
            s = pos;
            while (s > 0 && b[s - 1])
                s--;
            e = pos;
            while (e < b.Length && b[e])
                e++;

            return true   ;
        }

        private void _SetRangeCurly1(int s, int e, bool set)
        {
            // The last argument selects the spelling flag when true and the grammar flag when
            // false.
            _uscdata.SetRangeCurly(s, e, set, true);
        }

        private void _SetRangeCurly2(int s, int e, bool set)
        {
            _uscdata.SetRangeCurly(s, e, set, false);
        }

        private void _SetRangeAutoPick(int s, int e, bool set, bool active)
        {
            // Unlike the curly setters, this one redraws at once.
            _uscdata._SetRangeAutoPick(s, e, set, active);
            _ToDraw = true;
            _superC.Invalidate();
        }
        #endregion
        #endregion

        #region selection

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal int ContentSize
        {
            get
            {
                // Closes autocomplete and returns the effective length; _ContentSize is the
                // tracked length used internally.
                ACKill();
                return GetContentSize();
            }
        }

        private int GetContentSize() {
            if (_uscdata != null)
                return _Tracked2Effective(_ContentSize);
            return 0;
        }

        private int _ContentSize
        {
            get
            {
                if (_uscdata != null)
                    return _uscdata.ContentSize;
                return 0;
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal bool Empty
        {
            get
            {
                return _uscdata == null || _uscdata.Empty;
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal int InsPos
        {
            get
            {
                // Throws while autocomplete shows; returns the effective caret position.
                ACGuard();
                return _Tracked2Effective(_InsPos);
            }
        }

        internal int _InsPos
        {
            get
            {
                if (_uscdata != null)
                    return _uscdata.InsPos();
                return 0;
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal int SelStart
        {
            get
            {
                ACGuard();
                return _Tracked2Effective(_SelStart);
            }
        }
        internal int _SelStart
        {
            get
            {
                // The selection runs from the smaller to the larger of caret and anchor, so a
                // backward selection from 8 to 3 reports 3–8.
                if (_uscdata != null)
                    return Math.Min(_uscdata.InsPos(), _uscdata.SelBase());
                return 0;
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal int SelEnd
        {
            get
            {
                ACGuard();
                return _Tracked2Effective(_SelEnd);
            }
        }
        internal int _SelEnd
        {
            get
            {
                if (_uscdata != null)
                    return Math.Max(_uscdata.InsPos(), _uscdata.SelBase());
                return 0;
            }
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal bool HasSelection
        {
            get
            {
                return _uscdata != null && _uscdata.HasSelection();
            }
        }

        /// <summary>
        /// Moves the char under the caret level to the right
        /// </summary>
        internal void CaretNextChar()
        {
            // These caret methods replay keys through _Navigate, so they follow the same rules as
            // the keys, including closing autocomplete.
            _Navigate(new KeyEventArgs(Keys.Right));
        }

        /// <summary>
        /// Moves the char under the caret level to the left
        /// </summary>
        internal void CaretPrevChar()
        {
            _Navigate(new KeyEventArgs(Keys.Left));
        }

        /// <summary>
        /// Moves the caret to the next word boundary
        /// </summary>
        internal void CaretNextWord()
        {
            _Navigate(new KeyEventArgs(Keys.Right | Keys.Control));
        }

        /// <summary>
        /// Moves the caret to the prev word boundary
        /// </summary>
        internal void CaretPrevWord()
        {
            _Navigate(new KeyEventArgs(Keys.Left | Keys.Control));
        }

        /// <summary>
        /// Moves the caret to the next row
        /// </summary>
        internal void CaretLineDown()
        {
            _Navigate(new KeyEventArgs(Keys.Down));
        }

        /// <summary>
        /// Moves the caret to the prev row
        /// </summary>
        internal void CaretLineUp()
        {
            _Navigate(new KeyEventArgs(Keys.Up));
        }

        /// <summary>
        /// Moves the caret to the line start
        /// </summary>
        internal void CaretLineStart()
        {
            _Navigate(new KeyEventArgs(Keys.Home));
        }

        /// <summary>
        /// Moves the caret to the line end
        /// </summary>
        internal void CaretLineEnd()
        {
            _Navigate(new KeyEventArgs(Keys.End));
        }

        /// <summary>
        /// Moves the caret at the start of the document
        /// </summary>
        internal void CaretDocumentStart()
        {
            _Navigate(new KeyEventArgs(Keys.Home | Keys.Control));
        }

        /// <summary>
        /// Moves the caret at the end of the document
        /// </summary>
        internal void CaretDocumentEnd()
        {
            _Navigate(new KeyEventArgs(Keys.End | Keys.Control));
        }
        #endregion

        #region availabe in current environment (initially only in a test environment through keypresses) tag-related methods
        /// <summary>
        /// inserts a tag with name at caret pos
        /// </summary>
        internal void InsertTag(string name, EbTag.OpeningType open)
        {
            // Test mode only: replaces the selection with tag-only content under a tag-insertion
            // undo label.
            if (Test)
            {
                EbTag[] tags = new EbTag[] { new EbTag(name, open, 0) };
                _MarkedUREvent(Actions._INSERT_TAG, tags[0].URDisplayText);
                _Replace(_SelStart, _SelEnd, new EditContent("", null, tags, null));
            }
        }
        /// <summary>
        /// inserts a source segment to be replaced during translation download
        /// </summary>
        internal void InsertTag()
        {
            if (Test)
            {
                // Inserts a tag with no inline tag behind it.
                EbTag[] tags = new EbTag[] { new EbTag(0, (InlineTag)null) };
                _MarkedUREvent(Actions._INSERT_TAG, tags[0].URDisplayText);
                _Replace(_SelStart, _SelEnd, new EditContent("", null, tags, null));
            }
        }
        #endregion

        #region with caret-awareness, conversion-awareness / only for notifications

        internal bool IsFirstCapitalized
        {
            get 
            {
                // Reads Content, which closes autocomplete. The first character that is not a
                // placeholder, whitespace or punctuation decides, and no such character gives
                // false.
                string content = this.Content.Text;
                foreach (char c in content) { // Search for first non-whitespace character
                    if (!EditContent.IsPlaceholder(c) && !char.IsWhiteSpace(c) && !char.IsPunctuation(c))
                        return char.IsUpper(c);
                }
                return false;
            }
        }

        /// <summary>
        /// Toggles the case of the selection, or of the word at the caret, through the Case helper,
        /// keeping caret and anchor on the same text.
        /// </summary>
        internal void ToggleCase()
        {
            ACKill();
            if (_uscdata == null)
                return;
            int ip = _uscdata.InsPos();
            int sb = _uscdata.SelBase();
            int s, e;
            if (HasSelection)
            {
                e = _SelEnd;
                s = _SelStart;
            }
            else
            {
                // The same word rule as a double click.
                e = _uscdata.NextWord(_InsPos);
                s = _uscdata.PrevWord(e);
            }
            EditContent sel = _GetContentFromTo(s, e, true);

            if (TrackChanges)
            {
                EditContent tracked = _GetContentFromTo(s, e, false);
                int dels = 0;
                // dels counts characters already inserted under tracking; the later of caret and
                // anchor moves on by sel.Length - dels. Example: a 5-character word with 2
                // inserted characters moves it by 3.
                for (int i = 0; i < tracked.Length; i++)
                {
                    if (tracked.Attrs[i].inserted)
                        dels++;
                }
                if (ip > sb)
                    ip += sel.Length - dels;
                else if (ip < sb)
                    sb += sel.Length - dels;
                else
                {
                    // A collapsed caret on a deleted character leaves the case unchanged; at the end
                    // of the word there is no character under it.
                    if (sb - s < tracked.Length && tracked.Attrs[sb - s].deleted)
                        return;
                    else
                    {
                        sb += sel.Length - dels;
                        ip = sb;
                    }
                }
            }
            // The helper returns null when there is nothing to change, and may adjust both
            // selection ends.
            EditContent toReplace = _case.NextToggle(sel, s, ref sb, ref ip);
            if (toReplace == null) return;
            _MarkedUREvent(Actions.TOGGLECASE);
            _Replace(s, e, toReplace);
            _uscdata.SetSelection(sb, ip);
            _ToDraw = true;
            _superC.Invalidate();
            _uscdata.OffsetToXY(ip, ref _lineEnd, out int x, out int y);
            _SetCaretPos(x, y);
            // _SetCaretPos set the cycle flag above; clearing it lets the next toggle continue the
            // cycle unless the caret moves in between.
            _case.StartNewToggleCycle = false;
        }

        internal void MoveSelectedWordsRight()
        {
            ACKill();
            if (_uscdata == null) return;
            // Right means forward in left-to-right text and backward otherwise.
            if (_uscdata.LTR)
                _SwapWithNextWord();
            else
                _SwapWithPrevWord();
        }

        internal void MoveSelectedWordsLeft()
        {
            ACKill();
            if (_uscdata == null) return;
            if (_uscdata.LTR)
                _SwapWithPrevWord();
            else
                _SwapWithNextWord();
        }

        /// <summary>
        /// Moves the selection, or the word at the caret, past the next word; boundaries in front
        /// of punctuation are skipped. The delete and the insert are two edits sharing one move
        /// label, and only the first is marked.
        /// </summary>
        private void _SwapWithNextWord()
        {
            if (_uscdata == null) return;
            if (ReadOnly) return;

            int s, e;
            if (!HasSelection)
            {
                s = _uscdata.NextWord(_InsPos);
                e = _uscdata.PrevWord(s);
                _SetSelection(e, s);
            }
            int selStart = _SelStart, selEnd = _SelEnd;

            int toNext = selEnd; 
            bool isPunct;
            do
            {
                toNext = _uscdata.NextWord(toNext);
                isPunct = toNext < _ContentSize && _GetContentFromTo(toNext, _uscdata.NextChar(toNext), false).Attrs[0].fPunct;
            }
            while (toNext < _ContentSize && isPunct == true);

            // With no boundary after the selection, nothing moves.
            if (toNext <= selEnd) return;
            EditContent selectedContent = getSelectedContentTracked();
            int size = _ContentSize;
            using (new SuspendUpdate(this))
            {
                _MarkedUREvent(Actions.MOVE);
                _Replace(selStart, selEnd, "");
            }
            // What the deletion removed: with tracking the deleted text stays, so nothing.
            int removed = size - _ContentSize;
            // Example: in "x y" with "x " selected, when NextWord gives the end, "y" is left. Then
            // " " and "x " are appended and the last space removed, giving "y x".
            if (toNext - removed == _ContentSize && selectedContent.Length > 0 && char.IsWhiteSpace(selectedContent.Text[selectedContent.Length - 1])) //We're in the end of the text
            {
                _Replace(_ContentSize, _ContentSize, new string(selectedContent.Text[selectedContent.Length - 1], 1));
                _Replace(_ContentSize, _ContentSize, selectedContent);
                _actualURDisplayText = _GetActionText(Actions.MOVE);
                _Replace(_ContentSize - 1, _ContentSize, "");
            }
            else
            {
                _actualURDisplayText = _GetActionText(Actions.MOVE);
                // After the delete, the target lies what the deletion removed further back.
                _Replace(toNext - removed, toNext - removed, selectedContent);
            }

            // The moved text stays selected.
            _SetSelection(toNext - removed, toNext - removed + (selEnd - selStart));

            // Forces a fresh render on the next layout.
            _fullHeight = -1;
            _ToDraw = true;
            _superC.Invalidate();
        }

        /// <summary>
        /// Mirror of _SwapWithNextWord; the target lies before the deleted range, so it needs no
        /// shift.
        /// </summary>
        private void _SwapWithPrevWord()
        {
            if (_uscdata == null) return;
            if (ReadOnly) return;

            int s, e;
            if (!HasSelection)
            {
                s = _uscdata.NextWord(_InsPos);
                e = _uscdata.PrevWord(s);
                _SetSelection(e, s);
            }
            int selStart = _SelStart, selEnd = _SelEnd;

            int toPrev = selStart;
            bool isPunct;
            do
            {
                toPrev = _uscdata.PrevWord(toPrev);
                isPunct = toPrev >= 0 && _GetContentFromTo(toPrev, _uscdata.NextChar(toPrev), false).Attrs[0].fPunct;
            }
            while (toPrev >= 0 && isPunct == true);

            if (toPrev >= selStart) return;
            EditContent selectedContent = getSelectedContentTracked();
            using (new SuspendUpdate(this))
            {
                _MarkedUREvent(Actions.MOVE);
                _Replace(selStart, selEnd, "");
            }
            _actualURDisplayText = _GetActionText(Actions.MOVE);
            _Replace(toPrev, toPrev, selectedContent);

            _SetSelection(toPrev, toPrev + (selEnd - selStart));

            _fullHeight = -1;
            _ToDraw = true;
            _superC.Invalidate();
        }

        internal void Undo(IUndoRedo urItem)
        {
            ACKill();
            HLEditItem item = urItem as HLEditItem;
            // The highlight list is restored before the layout undo so the two stay aligned.
            _HL.RemoveRange(item.HLStart, item.newHLs.Count);
            _HL.InsertRange(item.HLStart, item.oldHLs);
            int pos = _uscdata.Undo(item.inner);
            _RecalcAndSetCaret(pos, true);
        }
        /// <summary>
        /// Undoes the items in reverse order; the caret goes to the position the last undo
        /// returned.
        /// </summary>
        internal void Undo(List<IUndoRedo> urItems)
        {
            ACKill();
            if (urItems.Count == 0)
                return;
            int pos = 0;
            for (int i = urItems.Count - 1; i >= 0; i--)
            {
                HLEditItem item = urItems[i] as HLEditItem;
                _HL.RemoveRange(item.HLStart, item.newHLs.Count);
                _HL.InsertRange(item.HLStart, item.oldHLs);
                pos = _uscdata.Undo(item.inner);
            }
            _RecalcAndSetCaret(pos, true);
        }

        internal void Redo(IUndoRedo urItem)
        {
            ACKill();
            HLEditItem item = urItem as HLEditItem;
            _HL.RemoveRange(item.HLStart, item.oldHLs.Count);
            _HL.InsertRange(item.HLStart, item.newHLs);
            int pos = _uscdata.Redo(item.inner);
            // Redo counts as an edit; Undo does not set Dirty.
            Dirty = true;
            _tagInsHandler.Clear();
            _RecalcAndSetCaret(pos, true);
        }

        internal void Redo(List<IUndoRedo> urItems)
        {
            ACKill();
            if (urItems.Count == 0)
                return;
            int pos = 0;
            // Redoes the items in their original order.
            for (int i = 0; i < urItems.Count; i++)
            {
                HLEditItem item = urItems[i] as HLEditItem;
                _HL.RemoveRange(item.HLStart, item.oldHLs.Count);
                _HL.InsertRange(item.HLStart, item.newHLs);
                pos = _uscdata.Redo(item.inner);
            }
            Dirty = true;
            _tagInsHandler.Clear();
            _RecalcAndSetCaret(pos, true);
        }
        #endregion

        #region content operations
        /// <summary>
        /// Identity without tracking, 0 without content.
        /// </summary>
        private int _Effective2Tracked(int effPos)
        {
            if (_uscdata == null)
                return 0;
            if (!TrackChanges)
                return effPos;
            return _uscdata._Effective2Tracked(effPos);
        }

        private int _Tracked2Effective(int pos)
        {
            if (_uscdata == null)
                return 0;
            if (!TrackChanges)
                return pos;
            return _uscdata._Tracked2Effective(pos);
        }

        internal void ReplaceSel(string s)
        {
            ACKill();
            Replace(SelStart, SelEnd, s);
        }
        internal void ReplaceSel(EditContent toInsert)
        {
            ACKill();
            Replace(SelStart, SelEnd, toInsert);
        }

        internal void ReplaceAll(EditContent toInsert, bool caretAtStart)
        {
            if (ReadOnly)
                return;
            ACKill();
            _Replace(0, _ContentSize, toInsert);
            if (caretAtStart)
                SetCaret(0);
        }

        internal void RevertToBase(EditContent content)
        {
            // Does nothing unless tracking is on. The field is cleared directly rather than
            // through TrackChanges, so pending changes are not accepted and the replacement itself
            // is not tracked.
            if (!TrackChanges)
                return;
            _trackChanges = false;
             ReplaceAll(content, false);
            _trackChanges = true;
        }

        internal void Replace(int effStart, int effEnd, EditContent toInsert)
        {
            // Throws while autocomplete shows.
            ACGuard();
            int s = _Effective2Tracked(effStart);
            int e = _Effective2Tracked(effEnd);
            _Replace(s, e, toInsert);
        }

        internal void Replace(int effStart, int effEnd, string s)
        {
            ACGuard();
            int s1 = _Effective2Tracked(effStart);
            int e1 = _Effective2Tracked(effEnd);
            _Replace(s1, e1, s);
        }

        internal void _ReplaceAC(int start, int end, EditContent toInsert, AutoComplete.URBehavior urBehavior)
        {
            // Stored for _RaiseUndoRedoChanged. A single edit is marked as its own undo item.
            // Confirming and single edits get a label with the inserted text, and a confirm also
            // plays the key sound.
            this.urBehavior = urBehavior; // the URBehavior is read at the point when "undo-able" function calls are made only (_Replace, Redo, Undo, ...)
            Actions action = _AC.AutoPickMode ? Actions.AUTOPICK : Actions.AUTOCOMPLETE;
            if (urBehavior == AutoComplete.URBehavior.confirm || urBehavior == AutoComplete.URBehavior.single)
            {
                if (urBehavior == AutoComplete.URBehavior.single)
                    _MarkedUREvent(action);
                _actualURDisplayText = _GetActionText(action);
                _actualURDisplayText = string.Format(_actualURDisplayText, toInsert.Text);
            }
            _Replace(start, end, toInsert);
            if (urBehavior == AutoComplete.URBehavior.confirm)
                doKeySound();
        }
        #region autocomplete/autopick
        internal IAutoCompleteSource AutoCompleteSource
        {
            get { return _AC.AutoCompleteSource; }
            set { _AC.AutoCompleteSource = value; }
        }
        /// <summary>
        /// AC is showing
        /// </summary>
        private bool ACActive
        {
            get
            {
                return _AC != null && _AC.Active;
            }
        }

        private void ACGuard()
        {
            if (ACActive)
                throw new InvalidOperationException("Autocomplete can't be active here.");
        }
        /// <summary>
        /// Cancels autocomplete with position notifications held back.
        /// </summary>
        internal void ACKill()
        {
            blockNotifications = true;
             _AC.HandleCancel(false);
            blockNotifications = false;
        }
        #endregion

        /// <summary>
        /// Every edit goes through here. It returns 0 when read-only, otherwise the offset the
        /// layout returns, where the caret is placed. The highlight list and the undo snapshot are
        /// set before the layout edits the text, because the layout's undo notification reads that
        /// snapshot.
        /// </summary>
        private int _Replace(int start, int end, EditContent toInsert)
        {
            if (ReadOnly)
                return 0;
            // Callers may pass the range end-first, as Backspace does.
            int startCorr = Math.Min(start, end);
            int endCorr = Math.Max(start, end);
            // HLFields setters part 1 - have to be careful since _uscdata.Replace changes _HL also...
            // editable highlight request happen only on insertion/move of content
            // need to addjust both hl commons: those of the insert content and of the old segment
            if (toInsert._ebOrigin != _id) // loaded from clipboard
            {
                for (int i = 0; i < toInsert.Attrs.Length; i++)
                {
                    toInsert.Attrs[i].editableHighlights = 0;
                    toInsert.HLs[i] = new HLObject();
                }
            }

            // Whatever GetRangeCommonEditableHLs and CommonHLObject return for the replaced range
            // is merged into every inserted character.
            ulong oldEditableHLl = _uscdata.GetRangeCommonEditableHLs(startCorr, endCorr);
            HLObject oldSegmentCommon = HLObject.CommonHLObject(_HL, startCorr, endCorr);
            for (int i = 0; i < toInsert.Attrs.Length; i++)
            {
                toInsert.Attrs[i].editableHighlights |= oldEditableHLl;
                if (toInsert.HLs[i] == null)
                    toInsert.HLs[i] = oldSegmentCommon;
                else
                    toInsert.HLs[i].Merge(oldSegmentCommon);
            }

            // Snapshot read and cleared by _RaiseUndoRedoChanged.
            lastHLStart = startCorr;
            lastOldHLs = HLObject.CloneList(_HL.GetRange(startCorr, endCorr - startCorr));
            lastNewHLs = HLObject.CloneList(toInsert.HLs);
            // lastOldHLs etc. will be used in the undo-redo
            if (TrackChanges)
            {
                // With tracking, the old entries are kept ahead of the new ones, except those of
                // characters already inserted under tracking. Example: replacing 3 characters, 1
                // of them inserted, with 2 keeps 2 old entries and adds 2.
                List<HLObject> lastNewHLs2 = HLObject.CloneList(lastOldHLs);
                bool[] ins = _uscdata.AttrBits(Uniscribe.Attr.Bits.inserted, startCorr, endCorr);
                for (int i = ins.Length - 1; i >= 0; i--)
                {
                    if (ins[i])
                        lastNewHLs2.RemoveAt(i);
                }
                lastNewHLs2.AddRange(lastNewHLs);
                lastNewHLs = lastNewHLs2;
            }

            _HL.RemoveRange(startCorr, endCorr - startCorr);
            _HL.InsertRange(startCorr, HLObject.CloneList(lastNewHLs));

            int o = _uscdata.Replace(start, end, toInsert.Text, toInsert.Attrs, toInsert.Tags, TrackChanges);

            Dirty = true;
            _ToDraw = true;
            _RecalcAndSetCaret(o, false);

           // Inside a SuspendUpdate block the immediate repaint is skipped; the block's end does
           // it.
           if (!suspendHandler.Suspended)
            _superC.Update();
            _tagInsHandler.Clear();
            return o;
        }

        /// <summary>
        /// A collapsed range uses the typing attributes; a real range gives all new characters the
        /// font index common to the replaced text.
        /// </summary>
        private void _Replace(int start, int end, string s)
        {
            if (ReadOnly)
                return;
            Uniscribe.Attr[] attrs = new Uniscribe.Attr[s.Length];
            for (int i = 0; i < attrs.Length; i++)
            {
                if (start == end)
                    attrs[i] = _ActualAttr();
                else
                {
                    attrs[i].fontKey = _uscdata.GetRangeCommonFontIndex(start, end);
                }
            }
            EditContent c = new EditContent(s, attrs, null, null);
            _Replace(start, end, c);
        }
        /// <summary>
        /// Returns false without a selection, so the test-key callers toggle the option for the
        /// next typing instead. Otherwise the format bits of newAttr are set on every character,
        /// unless the first character already has them all, in which case they are cleared from
        /// all.
        /// </summary>
        internal bool ApplyFormatting(Uniscribe.Attr newAttr)
        {
            ACKill();
            if (!HasSelection)
                return false;
            EditContent sel = getSelectedContentEff();
            Uniscribe.Attr[] attrs = sel.Attrs;
            if (sel.Empty)
                return true;

            // ff holds the bits of newAttr missing from the first character; zero means clear,
            // anything else means set.
            uint ff = ~sel.Attrs[0].fontKey & newAttr.fontKey;

            bool toWordEnd = true;
            bool ws;
            // Walks backwards to find trailing whitespace, which keeps its format after a
            // double-click word selection; tracked-deleted characters are never touched.
            for (int i = sel.Attrs.Length - 1; i >= 0; i--)
            {
                ws = false;
                if (toWordEnd && char.IsWhiteSpace(sel.Text[i]))
                    ws = true;
                else
                    toWordEnd = false;
                if (!attrs[i].deleted)
                {
                    if (!_uscdata.WordSelected || !ws)
                        attrs[i].fontKey = ff == 0 ? sel.Attrs[i].fontKey & ~newAttr.fontKey : sel.Attrs[i].fontKey | newAttr.fontKey;
                }
            }
            sel.Attrs = attrs;
            int sStart = _SelStart, sEnd = _SelEnd;

            _MarkedUREvent(Actions.FORMATTING);
            _Replace(sStart, sEnd, sel);
            // Without tracking the same range is selected again; with tracking the replacement
            // changes the lengths.
            if (!TrackChanges)
                _SetSelection(sStart, sEnd);
            return true;
        }
        #endregion

        #region vertical position / dimensions
        /// <summary>
        /// control the scrolling
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        internal int VPos
        {
            set
            {
                // Clamped to between 0 and the full height minus one page, the page being the
                // client height minus both borders. Example: full 200, client 90 and YBORDER 5
                // allow up to 120. While _fullHeight is -1 the upper bound is negative, so the
                // value becomes 0.
                if (value > _fullHeight - (_superC.ClientRectangle.Height - 2 * _YBORDER))
                    value = _fullHeight - (_superC.ClientRectangle.Height - 2 * _YBORDER);
                if (value < 0)
                    value = 0;
                bool bDoIt = !(_vpos == value);
                _vpos = value;
                // Relayouts at the new offset and syncs the scrollbar; a redraw is requested only
                // when the offset changed or one is already pending.
                _fullHeight = -1;			// enforce redisplay!!!
                _RecalcLayout(false);
                if (_sb.Visible)
                    _sb.Value = _vpos;
                _ToDraw = _ToDraw ? true : bDoIt;
            }
            get { return _vpos; }
        }

        internal void SetSize(int width, int minHeight)
        {
            // Does nothing until MaxHeight is set. When the page would reach past the text end it
            // scrolls back: full 120, page 80 and VPos 60 give VPos 40.
            if (_maxHeight == -1)
                return;
            int full = _RecalcLayout(width, _maxHeight, minHeight, false);
            int page = _superC.ClientRectangle.Height - 2 * _YBORDER;
            if (VPos + page > full)
                if (VPos != 0 || full > page)
                    VPos = full - page;
        }
        #endregion

        #region simulated user input
        internal void SimulateClick(int xp, int yp)				// click in
        {
            ACKill();
            // The click's x becomes the remembered column, so a following Up or Down keeps it.
            _lastX = xp;
            int x, y;

            int o = _uscdata.XYToOffset(xp, yp, out x, out y, out _lineEnd);
            SetCaret(o, x, y);
            SetFocus();
        }
        #endregion


        /// <summary>
        /// when we can't focus, we emulate the caret, otherwise we use it
        /// </summary>
        internal void SetFocus()
        {
            if (!_superC.Focused)
            {
                // Focus arrives through WM_SETFOCUS, whose OnGotFocus creates the caret.
                _superC.Focus();
                return;
            }
            _caret.Create(_superC.Handle, _lineHeight);
            _caret.Show();
        }

        /// <summary>
        /// called by IEditBox's PreFilterMessage as in RichTextBox
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        internal bool PreFilterMessage(ref Message m)
        {
            // Only shows a hidden cursor again; the message is never filtered.
            showCursorIfNeeded(m);
            return false;
        }

        #region winforms support: OnXXX
        internal void OnGotFocus(EventArgs e)
        {
            // A focus change ends the typing run, and the caret is recreated at the current line
            // height.
            _BreakAccumulation();
            _caret.Create(_superC.Handle, _lineHeight);
            _caret.Show();
            _AC.HandleTrigger();
            if (TagInsMode)
                _tagInsHandler.Clear();
        }

        internal void OnLostFocus(EventArgs e)
        {
            // While the autocomplete popup has focus, autocomplete and the caret are kept.
            if (!_AC.Focused)
            {
            ACKill();
            _caret.Kill();
            }
        }

        #region mouse
        /// <summary>
        /// Returns whether the offset changed. Shift scrolls by LargeChange (one page), otherwise
        /// by SmallChange (one line); a positive delta scrolls up.
        /// </summary>
        internal bool HandleWheel(MouseEventArgs e)
        {
            ACKill();
            System.Windows.Forms.Cursor.Current = DefaultCursor;
            if (!_sb.Visible)
                return false;
            int oldy = VPos;
            if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                VPos = VPos + (e.Delta > 0 ? -_sb.LargeChange : _sb.LargeChange);
            else
                VPos = VPos + (e.Delta > 0 ? -_sb.SmallChange : _sb.SmallChange);
            return oldy != VPos;
        }
        #endregion

        #region spelling etc.

        /// <summary>
        /// Layout callback; false without a provider.
        /// </summary>
        internal bool AnalyzeSpelling(SpellingItem[] items)
        {
            if (_spellingProvider == null)
                return false;
            _spellingProvider.Analyze(_super, items, null);
            return true;
        }

        internal IEditSpellingProvider SpellingProvider
        {
            get
            {
                return _spellingProvider;
            }
            // Attaching starts spelling and grammar for existing content; detaching stops spelling
            // and redraws.
            set
            {
                _spellingProvider = value;
                if (value != null)
                {
                    if (_uscdata != null)
                    {
                        _uscdata.AnalyzeSpelling = AnalyzeSpelling;
                        _uscdata.RaiseSpellingComplete = RaiseSpellingComplete;
                        _uscdata.CollectAllForSpelling(!_includesSpellingFlags);
                        _uscdata.SendForSpelling();
                        SendForGrammar(_includesSpellingFlags);
                    }
                }
                else
                {
                    if (_uscdata != null)
                    {
                        _uscdata.StopSpelling();
                        _uscdata.AnalyzeSpelling = null;
                        _uscdata.RaiseSpellingComplete = null;
                        _ToDraw = true;
                        _superC.Invalidate();
                    }
                }
            }
        }

        internal bool HasSpellingProvider
        {
            get
            {
                return _spellingProvider != null;
            }
        }
        #endregion
        #endregion

        #region paint and drag
        /// <summary>
        /// Renders into the back buffer. Test mode paints pink when read-only and yellow otherwise,
        /// only inside the borders, and outlines the selection in red.
        /// </summary>
        private void _Draw()
        {
            if (DesignHelper.IsDesigning())
                return;
            using (Graphics g = Graphics.FromImage(_dbbmp))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                Rectangle rc = _superC.ClientRectangle;
                rc.Inflate(-_XBORDER, -_YBORDER);
                if (_sb.Visible)
                    rc.Width = rc.Width - _sb.ClientRectangle.Width;
                Color c = Test ? (ReadOnly ? Color.LightPink : Color.LightYellow) : _options.AppearanceOptions.GetColor(BGColor);
                using (SolidBrush sb = new SolidBrush(c))
                    g.FillRectangle(sb, Test ? rc : _superC.ClientRectangle);


                if (_uscdata != null)
                    _uscdata.UniscribeTextOut(g, _XBORDER, _YBORDER, rc);
                if (Test)
                    using (Pen pen = new Pen(Color.Red, 1))
                    {
                        Rectangle sel = SelectionRectangle();
                        g.DrawRectangle(pen, sel);
                    }
            }
            _ToDraw = false;
        }

        #region DND
        internal void OnDragLeave(EventArgs e)
        {
            // The drop caret is erased and removed when the drag leaves.
            _superC.Invalidate(_caret.Rectangle());
            _caret.Kill();
        }

        /// <summary>
        /// Swaps the normal caret for the drop caret. FAEdit content or Unicode text is accepted:
        /// as a move for a drag from this editor without Ctrl, otherwise as a copy.
        /// </summary>
        internal void OnDragEnter(DragEventArgs drgevent)
        {
            Rectangle rbc = _caret.Rectangle();
            _caret.Kill();
            _caret.CreateDND(_superC.Handle, _lineHeight);
            _caret.Show();
            _superC.Invalidate(rbc);
            if (drgevent.Data.GetDataPresent(DataFormats.UnicodeText) || drgevent.Data.GetDataPresent("FAEdit"))
            {
                if ((drgevent.KeyState & (int)KeyState.CtrlKey) != (int)KeyState.CtrlKey && _dndContext.OwnDragDrop)
                    drgevent.Effect = DragDropEffects.Move;
                else
                    drgevent.Effect = DragDropEffects.Copy;
            }
            else
                drgevent.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Reports the effect and moves the drop caret under the pointer; read-only editors refuse
        /// drops.
        /// </summary>
        internal void OnDragOver(DragEventArgs drgevent)
        {
            _lastX = -1;
            Point cp = _superC.PointToClient(new Point(drgevent.X, drgevent.Y));
            int newX, newY;
            _uscdata.XYToOffset(cp.X, cp.Y, out newX, out newY, out _lineEnd);

            if (DragOverH != null)
                try
                {
                    DragOverH(_super, drgevent, true);
                }
                catch (Exception e)
                {
                    ExceptionHandler.Instance.ProcessException(e);
                }

            if (ReadOnly)
                drgevent.Effect = DragDropEffects.None;
            else if (!drgevent.Data.GetDataPresent(DataFormats.UnicodeText)
                && !drgevent.Data.GetDataPresent("FAEdit"))
                drgevent.Effect = DragDropEffects.None;
            else if (((drgevent.KeyState & (int)KeyState.CtrlKey) != (int)KeyState.CtrlKey) && _dndContext.OwnDragDrop)
                drgevent.Effect = DragDropEffects.Move;
            else
                drgevent.Effect = DragDropEffects.Copy;
            Rectangle rbc = _caret.Rectangle();
            _SetCaretPos(newX, newY);

            _superC.Invalidate(rbc);
            if (DragOverH != null)
                try
                {
                    DragOverH(_super, drgevent, false);
                }
                catch (Exception e)
                {
                    ExceptionHandler.Instance.ProcessException(e);
                }
        }

        /// <summary>
        /// Restores the normal caret and sets dragdropJustFinished, so the Ctrl release after a
        /// Ctrl drop does not toggle autopick. A drop from elsewhere is inserted here, and the
        /// caret is then hidden unless the editor has focus.
        /// </summary>
        internal void OnDragDrop(DragEventArgs drgevent)
        {
            _lastX = -1;
            Point cp = _superC.PointToClient(new Point(drgevent.X, drgevent.Y));
            int newX, newY;
            int o2 = _uscdata.XYToOffset(cp.X, cp.Y, out newX, out newY, out _lineEnd);
            if (DragDropH != null)
                try
                {
                    DragDropH(_super, drgevent, true);
                }
                catch (Exception e)
                {
                    ExceptionHandler.Instance.ProcessException(e);
                }

            _caret.Kill();
            _caret.Create(_superC.Handle, _lineHeight);
            _caret.Show();
            dragdropJustFinished = true;
            if (_dndContext.OnDragDrop(drgevent, o2))
                if (!_superC.Focused)
                    _caret.Hide();
            if (DragDropH != null)
                try
                {
                    DragDropH(_super, drgevent, false);
                }
                catch (Exception e)
                {
                    ExceptionHandler.Instance.ProcessException(e);
                }

        }

        internal void OnQueryContinueDrag(QueryContinueDragEventArgs qcdevent)
        {
            // When the press looks like a click, the drag is cancelled and capture released.
            if (!_dndContext.OKToStartDrag())
            {
                qcdevent.Action = DragAction.Cancel;
                _superC.Capture = false;
            }
        }

        /// <summary>
        /// Handles drags out of this editor and drops into it. A drag started here blocks in
        /// Control.DoDragDrop; a drop back onto this editor only stores its data, which is inserted
        /// after DoDragDrop returns with the final effect. Drops from elsewhere are inserted at
        /// once as copies.
        /// </summary>
        private class DNDHandler
        {
            private EditBoxCore host;
            private Stopwatch sw;
            private Point draggablePos;
            private int dropPos;
            private object dropData;

            private EditContent draggable(Point clientPt)
            {
                StringBuilder content;
                List<Uniscribe.InlineObject> tags;
                List<Uniscribe.Attr> attrs;
                // Also sets draggableStart and draggableEnd, -1 when nothing is draggable; empty
                // content gives null.
                if (host._uscdata.Draggable(clientPt.X, clientPt.Y, out content, out attrs, out tags, out draggableStart, out draggableEnd))
                {
                    EditContent inner = new EditContent(content.ToString(), attrs.ToArray(), tags.ToArray(), null);
                    inner.ForgetRTLIndication();
                    if (!inner.Empty)
                        return inner;
                }
                else
                {
                    draggableStart = -1;
                    draggableEnd = -1;
                }
                return null;
            }

            internal bool OwnDragDrop { get; private set; }
            int draggableStart = -1;
            int draggableEnd = -1;

            internal DNDHandler(EditBoxCore host)
            {
                this.host = host;
                sw = new Stopwatch();
            }

            internal bool DoDragDrop(Point clientPt)
            {
                EditContent draggable = this.draggable(clientPt);
                if (draggable != null)
                {
                    // The start time and pointer position let OKToStartDrag tell a click from a
                    // drag.
                    sw.Restart();
                    draggablePos = Control.MousePosition;
                    OwnDragDrop = true;
                    dropData = null;
                    dropPos = -1;

                    DataObject dataObject = new DataObject(true);
                    // The data goes both as FAEdit content and as plain Unicode text.
                    dataObject.SetData("FAEdit", draggable);
                    dataObject.SetText(draggable.URDisplayText, TextDataFormat.UnicodeText);
                    DragDropEffects deff = host._superC.DoDragDrop(dataObject, DragDropEffects.Copy | DragDropEffects.Move);
                    if (dropData != null)
                        insertDropData(deff);
                    OwnDragDrop = false;
                    // true when the drop had an effect.
                    return deff != DragDropEffects.None;
                }
                return false;
            }

            internal bool OnDragDrop(DragEventArgs drgevent, int dropPos)
            {
                object toDrop = null;
                // FAEdit content is preferred over plain text.
                if (drgevent.Data.GetDataPresent("FAEdit")) 
                    toDrop = drgevent.Data.GetData("FAEdit"); 
                if (toDrop == null && drgevent.Data.GetDataPresent(DataFormats.UnicodeText))
                    toDrop = drgevent.Data.GetData(DataFormats.UnicodeText);
                if (toDrop != null)
                {
                    this.dropPos = dropPos;
                    dropData = toDrop;
                    if (!OwnDragDrop)
                    {
                        insertDropData(DragDropEffects.Copy);
                        return true;
                    }
                }
                return false;
            }

            internal bool OKToStartDrag()
            {
                // The drag goes on after 300 ms, once the pointer has moved more than the square
                // root of 5 pixels, or while the left button is still down. Example: a move of (2,
                // 1) gives 5, not enough; (2, 2) gives 8.
                if (sw.ElapsedMilliseconds > 300L)
                    return true;
                Point mousePosNow = Control.MousePosition;
                int mouseDistSqr = (draggablePos.X - mousePosNow.X) * (draggablePos.X - mousePosNow.X) + (draggablePos.Y - mousePosNow.Y) * (draggablePos.Y - mousePosNow.Y);
                if (mouseDistSqr > 5)
                    return true;
                return Control.MouseButtons == MouseButtons.Left;
            }

            private void insertDropData(DragDropEffects deff)
            {
                if (deff == DragDropEffects.None)
                    return;

                bool isMove = deff == DragDropEffects.Move;
                // A move onto its own range, ends included, or a copy strictly inside it does
                // nothing.
                if (OwnDragDrop)
                    if (isMove && dropPos >= draggableStart && dropPos <= draggableEnd)
                        return;
                if (OwnDragDrop && dropPos > draggableStart && dropPos < draggableEnd)
                    return;
                // Drawing stays suspended until the end of the method.
                User32.SuspendDrawing(host._superC);
                int deltaLen = 0;
                if (dropData != null)
                {
                    if (dropData is EditContent)
                    {
                        EditContent ec = dropData as EditContent;
                        host._MarkedUREvent(Actions.DROP);
                        host._Replace(dropPos, dropPos, ec);
                        // The dropped content is selected, except a single character carrying a
                        // single tag.
                        if (ec.Length != 1 || ec.Tags.Length != 1)
                            host._SetSelection(dropPos, dropPos + ec.Length);
                        deltaLen = ec.Length;
                    }
                    else if (dropData is string)
                    {
                        string ec = dropData as string;
                        ec = _PurgeSpecialChars(ec);
                        host._MarkedUREvent(Actions.DROP);
                        host._Replace(dropPos, dropPos, ec);
                        deltaLen = ec.Length;
                    }
                    // For a move, the source is deleted after the insert. When the drop lies
                    // before the source, the source range shifts by the inserted length; otherwise
                    // the caret and selection shift back by what the deletion removed, which with
                    // tracking (deleted text stays) can be nothing. Example: source 10-15 and 5
                    // characters dropped at 3 mean 15-20 is deleted.
                    if (isMove)
                    {
                        int ip = host._InsPos;
                        int sb = host._SelStart;
                        int se = host._SelEnd;
                        if (dropPos < draggableStart)
                        {
                            draggableStart += deltaLen;
                            draggableEnd += deltaLen;
                        }
                        int size = host._ContentSize;
                        host._actualURDisplayText = host._GetActionText(Actions.MOVE);
                        host._Replace(draggableStart, draggableEnd, "");
                        if (dropPos > draggableEnd)
                        {
                            ip -= size - host._ContentSize;
                            sb -= size - host._ContentSize;
                            se -= size - host._ContentSize;
                        }
                        host._SetCaret(ip);
                        host._SetSelection(sb, se);
                    }
                }
                User32.ResumeDrawing(host._superC);
            }
        }
        #endregion

        #endregion
        #region tag insertion
        /// <summary>
        /// Decides what a left click does in tag insertion mode. The Cursor getter runs through
        /// DefaultCursor on each cursor request and records either a tag to delete under the
        /// pointer or an offered tag whose range holds the pointer. MouseDown reads that through
        /// ActiveTagContent. Offered tags are cached until Clear.
        /// </summary>
        private class TagInsHandler
        {
            private EditBoxCore host;
            private Dictionary<SERange, EbTag> tags;
            private bool toDelete;
            private EbTag activeTag;
            private int deletePos = -1;
            internal TagInsHandler(EditBoxCore host)
            {
                this.host = host;
            }
            internal bool ActiveTagContent()
            {
                EditContent ret;
                int dp;
                return ActiveTagContent(out ret, out dp);
            }
            internal bool ActiveTagContent(out EditContent content, out int deletePos)
            {
                content = activeTag == null ? null : new EditContent("", null, new EbTag[] { activeTag }, null);
                deletePos = this.deletePos; //invalid only if invalid content
                // true when a tag is to be inserted or deleted.
                return content != null || toDelete;
            }
            internal Cursor Cursor //  Cursors.No means delete
            {
                get
                {
                    Point cp = host._superC.PointToClient(System.Windows.Forms.Control.MousePosition);
                    int newX;
                    if (host._uscdata.IsTagUnder(cp.X, cp.Y, out newX))
                    {
                        toDelete = true;
                        deletePos = newX;
                        activeTag = null;
                        return Cursors.No;
                    }
                    toDelete = false;
                    deletePos = -1;
                    activeTag = null;
                    if (tags == null)
                        loadTags();
                    int o2 = host._uscdata.XYToOffset(cp.X, cp.Y, out newX, out newX, out bool bol);
                    // Without a GetInsertTags handler there are no tags to offer.
                    foreach (KeyValuePair<SERange, EbTag> kvp in tags ?? new Dictionary<SERange, EbTag>())
                    {
                        if (kvp.Key.Contains(o2))
                        {
                            activeTag = kvp.Value;
                            return CustomCursors.Data.Instance.TagCursor(activeTag, o2);
                        }
                    }
                    return Cursors.IBeam;
                }
            }
            private void loadTags()
            {
                // Loaded only in tag insertion mode; each tag's image is drawn at the line height,
                // and the cursor cache is cleared.
                if (host.TagInsMode)
                {
                    if (host.GetInsertTags != null)
                    {
                        tags = host.GetInsertTags();
                        foreach (EbTag tag in tags.Values)
                            using (Bitmap bmp = new Bitmap(1, 1))
                            using (Graphics g = Graphics.FromImage(bmp))
                                tag.CreateImage(g, host._uscFonts[Uniscribe.Attr.Default.fontKey].font.Name, host._lineHeight, host.RTL, host._options);
                    }
                    CustomCursors.Data.Instance.ClearCache();
                }
            }
            internal void Clear()
            {
                // Called after every edit, so offered tags are fetched again.
                tags = null;
            }
        }
        #endregion
    }
}
