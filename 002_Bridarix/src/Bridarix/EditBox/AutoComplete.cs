/*
 * Drives inline autocompletion and an auto-pick popup for an edit box through a three-state
 * machine: dormant, triggered and active. The host feeds typed characters and keys in.
 * HandleCharBeforeInsert arms the machine on whitespace, trigger characters or the start of text,
 * and HandleCharAfterInsert then asks the completion source for items, turns them into ACItem
 * candidates and inserts or lists the first one. While a session is active, arrow keys cycle
 * through the candidates, and confirm or cancel finishes it; every text edit goes through
 * host._ReplaceAC, tagged with a URBehavior step. candidateStart and candidateEnd track the
 * inserted range shared by these steps, and Mode decides whether candidates go into the text, into
 * the popup list, or both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bridarix.Utils;
using Bridarix.Utils.Application;
using Uniscribe;

namespace Bridarix.EditBox
{
    #region AutoCompleteItem

    /// <summary>
    /// One completion offered by a source: the replacement text, how many characters before the
    /// caret it replaces, and a highlighted range inside the replacement.
    /// </summary>
    public class AutoCompleteItem
    {
        public readonly int LengthInOrig;
        public readonly string ReplacementText;
        public readonly int StartInRepl;
        public readonly int LengthInRepl;
        public int MetaValue;

        private readonly string displayText;

        public readonly ACHitTypes HitType;

        public int EndInRepl { get { return StartInRepl + LengthInRepl; } }

        public string DisplayText
        {
            get
            {
                if (displayText != null)
                    return displayText;
                else
                    return ReplacementText;
            }
        }

        /// <summary>
        /// Defaults to 1000 and is only changed by the constructor that takes tbRank.
        /// </summary>
        public readonly int TBRank = 1000;

        public AutoCompleteItem(
            ACHitTypes hitType,
            int lengthInOrig,
            string replacementText,
            int startInRepl,
            int lengthInRepl,
            string displayText = null)
        {
            // Rejects an empty replacement and any highlight range outside it; e.g. "hello" with
            // start 3 and length 3 fails because 6 > 5. lengthInOrig is not checked here;
            // getCandidates skips items whose value is below 1 or reaches past the caret.
            if (string.IsNullOrEmpty(replacementText))
                throw new ArgumentException("Non-null, non-empty string expected.", "replacementText");

            if (startInRepl < 0)
                throw new ArgumentException("Non-negative value expected.", "startInRepl");

            if (lengthInRepl < 0)
                throw new ArgumentException("Non-negative value expected.", "lengthInRepl");

            if (startInRepl + lengthInRepl > replacementText.Length)
                throw new ArgumentException(
                    "startinRepl and lengthInRepl must point to a range within the replacement text.");

            this.LengthInOrig = lengthInOrig;
            this.ReplacementText = replacementText;
            this.StartInRepl = startInRepl;
            this.LengthInRepl = lengthInRepl;
            this.displayText = displayText;
            this.HitType = hitType;
        }
        public AutoCompleteItem(
            ACHitTypes hitType,
            int lengthInOrig,
            string replacementText,
            int startInRepl,
            int lengthInRepl,
            int tbRank,
            string displayText = null)
            : this(hitType, lengthInOrig, replacementText, startInRepl, lengthInRepl, displayText)
        {
            this.TBRank = tbRank;
        }

        /// <summary>
        /// Stores the score that MetaValueCalculator derives from the hit's and the project's meta
        /// values.
        /// </summary>
        public void FillMetaValue(GeneralMetaValues hitMeta, GeneralMetaValues projectMeta)
        {
            MetaValue = MetaValueCalculator.CalculateMetaValue(hitMeta, projectMeta);
        }
    }
    /// <summary>
    /// An item supplied by an auto-pick handler; DisplayContent falls back to Content when no
    /// separate display content was given.
    /// </summary>
    public class AutoPickItem
    {
        public readonly EditContent Content;
        readonly EditContent displayContent;
        public readonly Icon Icon;
        public readonly bool IsInserted;

        public EditContent DisplayContent
        {
            get
            { if (displayContent != null) return displayContent; else return Content; }
        }

        public AutoPickItem(EditContent content, bool isInserted, Icon icon)
        {
            displayContent = null;
            this.Content = content;
            this.IsInserted = isInserted;
            this.Icon = icon;
        }
        public AutoPickItem(EditContent content, bool isInserted, Icon icon, EditContent displayText)
        {
            this.displayContent = displayText;
            this.Content = content;
            this.IsInserted = isInserted;
            this.Icon = icon;
        }
    }
    #endregion AutoCompleteItem

    class AutoComplete
    {
        internal bool AutoPickMode { get { return autoPickMode; } }

        /// <summary>
        /// Tells host._ReplaceAC which step of a session an edit belongs to.
        /// </summary>
        internal enum URBehavior { none, single, first, middle, confirm, cancel }

        /// <summary>
        /// Characters that arm the completer the same way whitespace does: mostly opening brackets
        /// and quotation marks, plus the left-to-right and right-to-left marks. getCandidates also
        /// passes them to the source.
        /// </summary>
        private static char[] triggerChars = new char[] { '\t', '\"', '\'', '/', '(', '{', '[', '<', 
            '-', '&', '¡', '¿', '–', '—', '‘', '’', '‚', '“', '”', '„', '‟', '‵', '‶', '¡', '¿', 
            '«', '»', '〈', '《', '「', '『', '【', '〔', '〖', '〘', '〚', '〝', '〞', '〟', '〃', '〰', '〜',
            '﹙', '﹜', '﹞', '＂', '＇', '＇', '［', '｛', '｟', '｢', '\u200E', '\u200F'  };

        /// <summary>
        /// Dormant waits for a trigger. Triggered looks up candidates after the next typed
        /// character. Active has a candidate shown or inserted.
        /// </summary>
        enum States { dormant = 0, triggered = 1, active = 2 }

        private int candidateIX = -1;
        /// <summary>
        /// Stores whatever listBox.SelectLine returns for the requested index, so the index and the
        /// list box's selected line are set together.
        /// </summary>
        private int candIX { get { return candidateIX; } set { candidateIX = listBox.SelectLine(value); } }
        private States state_;
        private States state { 
            get { return state_; } 
            set 
            {
                state_ = value;
            }
        }
        private bool CJK;

        private IAutoCompleteSource acSource;
        private IAutoPickHandler autoPickHandler;

        private int candidateStart;
        private int candidateEnd;
        private List<ACItem> candidates;

        /// <summary>
        /// The number of candidates the arrow keys cycle through. Modes that use the popup are
        /// capped at the list box's line count, while Intext uses the whole list.
        /// </summary>
        private int candidateCount
        {
            get
            {
                switch (Mode)
                {
                    case AutoCompleteBehavior.None:
                        return 0;
                    case AutoCompleteBehavior.Intext:
                        return candidates.Count;
                    case AutoCompleteBehavior.List:
                        return Math.Min(candidates.Count, listBox.LineCount);
                    case AutoCompleteBehavior.Mixed:
                        return Math.Min(candidates.Count, listBox.LineCount);
                    default:
                        return 0;
                }
            }
        }

        EditBoxCore host;
        Control superC;
        ACListBox listBox;
        ACPopup popup;

        /// <summary>
        /// CJK is fixed here. When it is true, the AutoCompleteSource setter ignores assignments,
        /// and the character and trigger handlers return at once.
        /// </summary>
        internal AutoComplete(EditBoxCore host, Control superC, bool CJK)
        {
            state = States.dormant;
            this.host = host;
            this.superC = superC;
            this.CJK = CJK;
            listBox = new ACListBox(host);
            listBox.MouseDown += new MouseEventHandler(listBox_MouseDown);
            listBox.MouseMove += new MouseEventHandler(listBox_MouseMove);
            listBox.MouseLeave += new EventHandler(listBox_MouseLeave);
            listBox.Test = host.Test;
            listBox.BackColor = Color.Beige;
            listBox.BGColor = EditBoxColors.UseBackColor;

            popup = new ACPopup(listBox);
            // The popup is closed explicitly by the key, mouse and character handlers.
            popup.AutoClose = false;
            candidates = new List<ACItem>();
        }
        internal void Dispose()
        {
            popup.Dispose();
        }

        private bool autoPickMode;

        /// <summary>
        /// Restores the original text over the range the current candidate occupies. List mode
        /// never writes into the text, so it has nothing to restore. autoPickMode is cleared only
        /// after the replace, because Mode reads it.
        /// </summary>
        private void cancel()
        {
            if (Mode == AutoCompleteBehavior.Intext || Mode == AutoCompleteBehavior.Mixed)
                host._ReplaceAC(candidateStart, candidateEnd, candidates[candIX].Original, URBehavior.cancel);
            if (autoPickMode && autoPickHandler != null)
            {
                autoPickHandler.APStop();
                autoPickMode = false;
            }
        }
        /// <summary>
        /// Commits the current candidate only while the host control holds focus. In Intext and
        /// Mixed the candidate is already in the text, so that range is read back and replaced with
        /// itself using URBehavior.confirm. In List mode the candidate is written now, with its
        /// temporary flags cleared, over its original range.
        /// </summary>
        private void confirm()
        {
            if (superC.ContainsFocus)
            {
                if (Mode == AutoCompleteBehavior.Intext || Mode == AutoCompleteBehavior.Mixed)
                {

                    EditContent curCont = host._GetContentFromTo(candidateStart, candidateEnd, false);
                    host._ReplaceAC(candidateStart, candidateEnd, curCont, URBehavior.confirm);
                }
                else
                {
                    var ci = candidates[candIX];
                    var attrs = ci.Replacement.Attrs;
                    // The attribute array is changed and then assigned back through the Attrs
                    // setter.
                    for (int i = 0; i < attrs.Length; i++)
                    {
                        attrs[i].temporary = false;
                    }
                    ci.Replacement.Attrs = attrs;
                    host._ReplaceAC(ci.OrigS, ci.OrigE, ci.Replacement, URBehavior.single);
                }
            }
            if (autoPickMode && autoPickHandler != null)
            {
                autoPickHandler.APStop();
                autoPickMode = false;
            }
        }
        /// <summary>
        /// Selects the candidate at activeIX and, outside List mode, replaces its original range
        /// with a clone of its replacement. candidateEnd is read from the host's insertion point
        /// after the edit, so the range covers the inserted text.
        /// </summary>
        private void insertCandidate(int activeIX = 0)
        {
            candIX = activeIX;
            if (Mode != AutoCompleteBehavior.List)
            {
                ACItem tc = candidates[candIX];
                candidateStart = tc.OrigS;
                host._ReplaceAC(tc.OrigS, tc.OrigE, tc.Replacement.Clone() as EditContent, URBehavior.first);
                candidateEnd = host._InsPos;
            }
            if (Mode != AutoCompleteBehavior.Intext)
                showCandidates();
        }
        /// <summary>
        /// Swaps the previously inserted candidate for the one now at candIX over the range left by
        /// the last insert. It then moves the popup, since the line's width may have changed.
        /// </summary>
        private void replaceCandidate()
        {
            if (Mode != AutoCompleteBehavior.List)
            {
                host._ReplaceAC(candidateStart, candidateEnd, candidates[candIX].Replacement.Clone() as EditContent, URBehavior.middle);
                candidateEnd = host._InsPos;
            }
            if (Mode != AutoCompleteBehavior.Intext)
                popup.Location = popupPos();
        }

        /// <summary>
        /// Places the popup 2 pixels under the caret's line. It aligns with the completion's start
        /// when that is on the caret's line, and with the text border otherwise; right-to-left text
        /// aligns the popup's right edge instead. Example: caret Y 100 and LineHeight 16 put the
        /// top at client Y 118 before conversion to screen coordinates.
        /// </summary>
        private Point popupPos()
        {
            Point acPos = host.OffsetToXY(candidates[candIX].OrigS);
            Point caretPos = host.GetCaretPos();
            Point tPos;
            int X = 0;
            if (!host.RTL)
            {
                X = ((caretPos.Y == acPos.Y)
                    ? acPos.X
                    : host.XBorder
                );
            }
            else
            {
                int tX = ((caretPos.Y == acPos.Y)
                    ? acPos.X
                    : superC.Width - host.XBorder
                );
                X = tX - popup.Width;
            }
            acPos.Y = caretPos.Y;
            tPos = new Point(X, caretPos.Y + host.LineHeight + 2);
            tPos = superC.PointToScreen(tPos);

            // If the popup would run past the screen's bottom edge, it is flipped above the line.
            // The 4 pixels cover the 2-pixel gap on both sides.
            if (tPos.Y + popup.Height > Screen.FromControl(popup).Bounds.Bottom)
            {
                tPos.Y -= popup.Height + host.LineHeight + 4;
            }
            // If flipping pushed the popup above the screen top, it is shifted one popup width
            // sideways instead and clamped to the control's display rectangle.
            if (tPos.Y < Screen.FromControl(popup).Bounds.Top)
            {
                Rectangle r = superC.RectangleToScreen(superC.DisplayRectangle);
                if (!host.RTL)
                {
                    tPos.X += popup.Width;
                    if (tPos.X > r.Right)
                        tPos.X = r.Right;
                }
                else
                {
                    tPos.X -= popup.Width;
                    if (tPos.X + popup.Width < r.Left)
                        tPos.X = r.Left - popup.Width;
                }
            }

            return tPos;
        }

        /// <summary>
        /// Builds one content holding every candidate's display text, each followed by a U+2029
        /// paragraph separator so every candidate gets its own line. The popup is then sized to
        /// match the loaded list box.
        /// </summary>
        private void showCandidates()
        {
            listBox.GraphicsProvider = host.GraphicsProvider;
            listBox.AppearanceOptions = host.AppearanceOptions;
            EditContent list = EditContent.EmptyContent;
            foreach (var acItem in candidates)
            {
                list.Append(acItem.Display);
                list.Append(new EditContent("\u2029", Attr.DefaultFormatting(1), null, null));
            }

            // Drawing is suspended while content, selection and hover are reset, and resumed once
            // the popup is sized.
            User32.SuspendDrawing(listBox);

            listBox.SetContent(list, host.RTL, CJK);
            listBox.SelectLine(candIX);
            listBox.SetHoverLine(-1);

            popup.Size = listBox.Size;
            User32.ResumeDrawing(listBox);
        }

        /// <summary>
        /// A click picks the line under the mouse, writes it over the current candidate and
        /// confirms it. replaceCandidate runs before confirm so that the clicked candidate is the
        /// one committed.
        /// </summary>
        private void listBox_MouseDown(object sender, MouseEventArgs e)
        {
            candIX = listBox.LineFromPoint(e.Location);
            popup.Close();
            replaceCandidate();
            state = States.dormant;
            confirm();
        }

        private void listBox_MouseMove(object sender, MouseEventArgs e)
        {
            listBox.SetHoverLine(listBox.LineFromPoint(e.Location));
        }

        private void listBox_MouseLeave(object sender, EventArgs e)
        {
            listBox.SetHoverLine(-1);
        }

        internal bool Active { get { return state == States.active; } }

        /// <summary>
        /// Auto-pick sessions always run as Mixed, both inserted and listed. Otherwise the source
        /// decides, and with no source completion is off.
        /// </summary>
        private AutoCompleteBehavior Mode
        {
            get
            {
                if (autoPickMode)
                    return AutoCompleteBehavior.Mixed;
                else if (acSource != null)
                {
                    return acSource.AutoCompleteBehavior;
                }
                else
                    return AutoCompleteBehavior.None;
            }
        }

        /// <summary>
        /// With no source, Enter and Tab confirm.
        /// </summary>
        internal ACConfirmKeys ConfirmKey
        {
            get
            {
                if (acSource != null)
                    return acSource.ACConfirmKey;
                else
                    return ACConfirmKeys.Enter | ACConfirmKeys.Tab;
            }
        }

        internal IAutoCompleteSource AutoCompleteSource
        {
            get { return acSource; }
            // Assignments are ignored in CJK mode. An active session is cancelled before the
            // source changes, because cancel reads Mode from the current source.
            set
            {
                if (!this.CJK)
                {
                    HandleCancel();
                    acSource = value;
                }
            }
        }

        /// <summary>
        /// Ends an active session and restores the original text. keepTriggered leaves the machine
        /// armed, so the next typed character looks candidates up again. Does nothing while the
        /// host tracks changes.
        /// </summary>
        internal void HandleCancel(bool keepTriggered = false)
        {
            if (Mode == AutoCompleteBehavior.None || host.TrackChanges)
                return;

            if (state == States.active)
            {
                popup.Close();
                state = (keepTriggered)
                    ? States.triggered
                    : States.dormant;
                cancel();
            }
        }

        internal bool Focused { get { return popup.Focused; } }

        /// <summary>
        /// Returns true when the completer consumed the key, so the host can skip its own handling.
        /// </summary>
        internal bool HandleKeyDown(KeyEventArgs e)
        {
            if (Mode == AutoCompleteBehavior.None || host.TrackChanges)
                return false;

            switch (e.KeyCode)
            {
                case Keys.Multiply:
                    // Ctrl with the Multiply key looks up candidates at the caret at once, without
                    // waiting for a trigger.
                    if (e.Control && !autoPickMode && state != States.active)
                    {
                        if (getCandidates(host.Content, host.InsPos, candidates, (Mode == AutoCompleteBehavior.Intext)))
                        {
                            insertCandidate();
                            state = States.active;
                            if (Mode != AutoCompleteBehavior.Intext)
                                popup.Show(popupPos());

                            return true;
                        }
                        else
                            state = States.dormant;
                    }
                    break;
                case Keys.Right:
                    // Right and Left move through candidates only in auto-pick mode; otherwise
                    // they break out and the method returns false.
                    if (!autoPickMode)
                        break;
                    goto case Keys.Down;
                case Keys.Down:
                    if (state == States.active)
                    {
                        // The index wraps at both ends; e.g. with 3 candidates, Down from index 2
                        // goes to 0, and Up from 0 goes to 2.
                        candIX = (candIX == candidateCount - 1) ? 0 : candIX + 1;
                        replaceCandidate();

                        // The auto-pick handler is told each new index.
                        if (autoPickMode && autoPickHandler != null)
                            autoPickHandler.APIndex(candIX);

                        return true;
                    }
                    break;
                case Keys.Left:
                    if (!autoPickMode)
                        break;
                    goto case Keys.Up;
                case Keys.Up:
                    if (state == States.active)
                    {
                        candIX = (candIX == 0) ? candidateCount - 1 : candIX - 1;
                        replaceCandidate();

                        if (autoPickMode && autoPickHandler != null)
                            autoPickHandler.APIndex(candIX);

                        return true;
                    }
                    break;
                case Keys.Escape:
                    if (state == States.active)
                    {
                        popup.Close();
                        state = States.dormant;
                        cancel();
                        return true;
                    }
                    break;
                case Keys.Return:
                    // Enter and Tab confirm only when ConfirmKey includes them.
                    if ((ConfirmKey & ACConfirmKeys.Enter) == ACConfirmKeys.Enter && state == States.active)
                    {
                        popup.Close();
                        state = States.dormant;
                        confirm();
                        return true;
                    }
                    break;
                case Keys.Tab:
                    if ((ConfirmKey & ACConfirmKeys.Tab) == ACConfirmKeys.Tab && state == States.active)
                    {
                        popup.Close();
                        state = States.dormant;
                        confirm();
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Starts an auto-pick session at the caret when the host supplies a handler factory and no
        /// session is active.
        /// </summary>
        internal void EnterAutoPickmode()
        {
            if (host.TrackChanges)
                return;

            if (host.QueryAutoPickHandler == null)
                return;

            if (state != States.active)
            {
                int activeIX;
                if (getAutoPickItems(host.InsPos, candidates, out activeIX))
                {
                    host.ClearSelection();
                    // autoPickMode is set before insertCandidate so that Mode already reports
                    // Mixed, and the candidate is both inserted and listed.
                    autoPickMode = true;
                    insertCandidate(activeIX);
                    state = States.active;
                    if (Mode != AutoCompleteBehavior.Intext)
                        popup.Show(popupPos());
                }
                else
                    state = States.dormant;
            }
        }

        /// <summary>
        /// Runs before a typed character is inserted. Whitespace, trigger characters and any
        /// character at text start, outside a session, arm a dormant machine; inside a session,
        /// whitespace and trigger characters confirm it if ConfirmKey has Space and cancel it
        /// otherwise, leaving it triggered. Other punctuation disarms a triggered machine or ends a
        /// session according to the Punctuation flag. Any other character cancels a session but
        /// stays triggered, so matching continues.
        /// </summary>
        internal void HandleCharBeforeInsert(char c)
        {
            if (Mode == AutoCompleteBehavior.None || host.TrackChanges || CJK)
                return;

            if (char.IsWhiteSpace(c) || triggerChars.Contains(c) || (!Active && host.InsPos == 0))
            {
                if (state == States.dormant)
                {
                    state = States.triggered;
                    return;
                }
                else if (state == States.active)
                {
                    state = States.triggered;
                    if ((ConfirmKey & ACConfirmKeys.Space) == ACConfirmKeys.Space)
                    {
                        popup.Close();
                        confirm();
                    }
                    else
                        cancel();
                    return;
                }
            }
            else if (char.IsPunctuation(c))
            {
                if (state == States.triggered)
                {
                    state = States.dormant;
                    return;
                }
                else if (state == States.active)
                {
                    state = States.triggered;
                    if ((ConfirmKey & ACConfirmKeys.Punctuation) == ACConfirmKeys.Punctuation)
                    {
                        popup.Close();
                        confirm();
                    }
                    else
                        cancel();
                    return;
                }
            }
            else
            {
                if (state == States.active)
                {
                    state = States.triggered;
                    cancel();
                }
            }
        }

        /// <summary>
        /// Runs after a character is inserted. If the machine is armed, the source is asked for
        /// candidates at the new caret, and the first one is inserted or listed. When none are
        /// found the state stays triggered, so the next character tries again.
        /// </summary>
        internal void HandleCharAfterInsert()
        {
            if (Mode == AutoCompleteBehavior.None || host.TrackChanges || CJK)
                return;

            if (state == States.triggered)
            {
                if (getCandidates(host.Content, host.InsPos, candidates, (Mode == AutoCompleteBehavior.Intext)))
                {
                    insertCandidate();
                    state = States.active;
                    if (Mode != AutoCompleteBehavior.Intext)
                        popup.Show(popupPos());
                    return;
                }
                else
                    popup.Close();
            }
        }

        /// <summary>
        /// Arms a dormant machine without a typed character.
        /// </summary>
        internal void HandleTrigger()
        {
            if (Mode == AutoCompleteBehavior.None || host.TrackChanges || CJK)
                return;

            if (state == States.dormant)
            {
                state = States.triggered;
                return;
            }
        }

        /// <summary>
        /// True only for items that replace exactly the typed text, highlight from the
        /// replacement's first character for the same length, and whose replacement begins with
        /// that text. Example: "he" before the caret, LengthInOrig 2, replacement "hello", start 0
        /// and length 2 qualifies.
        /// </summary>
        private static bool isPrefix(string contentText, int insPos, AutoCompleteItem aci)
        {
            if (aci.StartInRepl != 0 || aci.LengthInRepl != aci.LengthInOrig)
                return false;

            return aci.ReplacementText.StartsWith(
                contentText.Substring(insPos - aci.LengthInOrig, aci.LengthInOrig));
        }

        private bool getCandidates(
            EditContent content,
            int insPos,
            List<ACItem> candidates,
            bool intextOnly)
        {
            if (Mode == AutoCompleteBehavior.None || host.TrackChanges)
                return false;

            candidates.Clear();

            if (acSource == null)
                return false;

            string contentText = content.Text;

            var ACItems = acSource.GetAutoCompleteItems(
                contentText,
                insPos,
                triggerChars);
            
            if (ACItems == null)
                return false;

            foreach (var aci in ACItems)
            {
                // LengthInOrig must lie in 1..insPos so the original range starts inside the text
                // and isPrefix's Substring stays in bounds.
                if (aci.LengthInOrig >= 1 && aci.LengthInOrig <= insPos)
                {
                    bool isPrx = isPrefix(contentText, insPos, aci);
                    // Intext mode writes the first candidate straight into the text, so only
                    // prefix items are kept there.
                    if (intextOnly && !isPrx)
                    {
                        continue;
                    }
                    
                    // The original range ends at the caret, and the replacement's highlight range
                    // is passed on as hlS..hlE.
                    candidates.Add(
                        createACItem(
                            insPos - aci.LengthInOrig,
                            insPos,
                            new AutoPickItem(
                                new EditContent(
                                    aci.ReplacementText,
                                    null,
                                    null,
                                    null),
                                    false,
                                    null,
                                    new EditContent(
                                        aci.DisplayText,
                                        null,
                                        null,
                                        null)),
                            aci.StartInRepl,
                            aci.EndInRepl,
                            false)
                            );
                }
            }
            return (candidates.Count > 0);
        }

        /// <summary>
        /// Asks the host for an auto-pick handler and lets it choose the items and the starting
        /// index. Each item becomes a candidate with an empty original range at the caret.
        /// </summary>
        private bool getAutoPickItems(
            int insPos,
            List<ACItem> candidates,
            out int activeIX)
        {
            activeIX = 0;
            if (host.TrackChanges)
                return false;

            candidates.Clear();

            if (host.QueryAutoPickHandler == null)
                return false;

            autoPickHandler = host.QueryAutoPickHandler();
            if (autoPickHandler == null)
                return false;

            List<AutoPickItem> pickItems;
            try
            {
                autoPickHandler.APStart(insPos, out activeIX, out pickItems);
            }
            catch (Exception e)
            {
                // An exception from the handler is passed to the exception handler, and the
                // session does not start.
                ExceptionHandler.Instance.ProcessException(e, false);
                return false;
            }

            for (int i = 0; i < pickItems.Count; i++)
            {
                candidates.Add(createACItem(insPos, insPos, pickItems[i], 0, 0, true));
            }

            return (candidates.Count > 0);
        }

        /// <summary>
        /// Fetches the original content first, then builds styled copies of the replacement and
        /// display content. For completions, the replacement takes the original's common font and
        /// marks characters outside the highlight temporary, and the display bolds the highlight.
        /// For auto-pick, every replacement character is temporary, and the display gets the item's
        /// icon in front, marked temporary when IsInserted is set.
        /// </summary>
        private ACItem createACItem(
            int origS,
            int origE,
            AutoPickItem apItem,
            int hlS,
            int hlE,
            bool isAutoPick)
        {
            EditContent orig = host._GetContentFromTo(origS, origE, false);
            Attr defaultAttr = orig.CommonEditFormat;
            var repAttrs = apItem.Content.Attrs.Clone() as Attr[];
            var dispAttrs = apItem.DisplayContent.Attrs.Clone() as Attr[];
            for (int i = 0; i < apItem.Content.Length; i++)
            {
                if (isAutoPick)
                    repAttrs[i].temporary = true;
                else
                {
                    repAttrs[i].fontKey = defaultAttr.fontKey;
                    if (i < hlS || i >= hlE)
                        repAttrs[i].temporary = true;
                }
            }
            for (int i = 0; i < apItem.DisplayContent.Length; i++)
            {
                if (isAutoPick)
                    dispAttrs[i].temporary = apItem.IsInserted;
                else
                    if (i >= hlS && i < hlE)
                        dispAttrs[i].bold = true;
            }

            // The new attributes are assigned to clones, not to the pick item's own contents.
            var rep = apItem.Content.Clone() as EditContent;
            rep.Attrs = repAttrs;

            var disp = apItem.DisplayContent.Clone() as EditContent;
            disp.Attrs = dispAttrs;

            EditContent dispContent;
            if (isAutoPick)
            {
                // The icon is an image at offset 0 in an otherwise empty content, and the display
                // text is appended after it.
                dispContent = new EditContent("", null, new ACImage[] { new ACImage(0, apItem.Icon) }, null);
                var a3 = dispContent.Attrs;
                a3[0].temporary = apItem.IsInserted;
                dispContent.Attrs = a3;
                dispContent.Append(disp);
            }
            else
                dispContent = disp;

            return new ACItem(origS, origE, orig, rep, dispContent);
        }
    }
}
