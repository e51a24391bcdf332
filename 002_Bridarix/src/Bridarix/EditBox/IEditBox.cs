/*
 * Defines the contract of a text edit control: content and selection editing, clipboard,
 * formatting, undo/redo, spelling and grammar marks, highlights, autocomplete and auto-pick. Hosts
 * plug services in through write-only properties (texts, colors, graphics, autocorrect) and
 * receive notifications through events. Some events have delegates that return values, so the box
 * can obtain answers from the host through them. Spelling goes through IEditSpellingSink, whose
 * members hold the provider and accept the results. IAutoCompleteSource supplies completion items,
 * and IEditBoxTest adds caret commands and timing meters for tests.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;

using MouseSB;
using Bridarix.EditBox;
using System.Drawing;
using Uniscribe;
using EditBox;
using MemoQ.CoreStructures;
using MemoQ.CoreStructures.RowDecorations;

namespace Bridarix.EditBox
{
    /// <summary>
    /// Inherits IDisposable, so whoever creates a box disposes it, and spelling results reach it
    /// through the inherited ResultsReady.
    /// </summary>
    public interface IEditBox : IDisposable, IEditSpellingSink, ISB
    {
		bool Test { get; set; }

        int	VPos { get; set; }

        EditBoxOptions Options { get;}

        /**
         * Changes the value of an option which is of boolean type.
         */
        void SetOption(string name, bool value);

        /**
         * The ITextProvider gives texts for undo/redo items (URs).
         */

        ITextProvider TextProvider {set; }

        /**
         * The appearance interface is to give colors to the control.
         */

		IAppearanceOptions AppearanceOptions
		{
			set;
		}

        /// <summary>
        /// Like TextProvider, AppearanceOptions, ExternalItemSizeRequest and
        /// AutoCorrectEnvironment, this property has only a setter. The value cannot be read back
        /// through the interface, so a host that needs it later keeps its own reference.
        /// </summary>
        MemoQ.CoreStructures.IGraphicsProvider GraphicsProvider
        {
            set;
        }


        event ItemSizeChangedHandler ItemSizeChanged;


        bool ExternalItemSizeRequest
        {
            set;
        }

        event KeyPressedHandler KeyPressed;


        event KeySoundHandler KeySound;


        event MouseDoubleClickHandler MouseDoubleClick;

        event MouseClickHandler MouseClick;

        event CaretRunOutAtTopHandler CaretRunOutAtTop;

        event CaretRunOutAtBottomHandler CaretRunOutAtBottom;

        event TabPressedHandler TabPressed;
        event System.Windows.Forms.PaintEventHandler Paint;
        event InsertionShortcutPressedHandler InsertionShortcut;



		/// <summary>
		/// Unlike KeyPressed, this key event returns bool, so the box gets an answer back from the
		/// handler while passing it the key and the test flag.
		/// </summary>
		event GridNavigationKeyHandler GridNavigationKey;

        event MouseSB.DragDropHandler DragDropH;
		event MouseSB.DragOverHandler DragOverH;
        
        /**
         * Raised when a custom format is applied.
         * The formatting code is to catch this and update the display.
         */
        event FormatDisplayHandler PosFormatChanged;

        /// <summary>
        /// These getter events run opposite to notifications: the box raises them to obtain a
        /// value, which comes from whichever handler the host attached.
        /// </summary>
        event HLCursorIXDelegate HLCursorIXGetter;

        event HLMarkupDelegate HLMarkupGetter;


        event HiddenCursorDelegate HiddenCursorPropHandler;

        event TagInsModeDelegate TagInsModeGetter;

        event TagInsertedOrRemovedDelegate TagInsertedOrRemoved;

        event HLTooltipsForMarkedTextDelegate HLTooltipsForMarkedTextGetter;

        event SelectionChangedHandler SelectionChanged;
        event UndoRedoNotifier UndoRedoChanged;

        event SignalHighlightDoubleClickHandler SignalHighlightDoubleClick;

        event SpellingCompleteDelegate SpellingComplete;

        /// <summary>
        /// Handlers receive the tag and its show state and report through the out parameter whether
        /// it is special. TagText is the only event here with an out parameter.
        /// </summary>
        event TagTextHandler TagText;
        
        event GetInsertTagsHandler GetInsertTags;
        
        void SetFocus();

		void SetSize(int width, int minHeight);

        int LineHeight { get; }


        int MaxHeight
        {
            get;
            set;
        }


        int TextHeight(int width, int maxHeight);

		bool HandleWheel(MouseEventArgs e);

		void SimulateClick(int xp, int yp);

		/**
		 * Border and BackColor are not effectful anymore in the .NET controls,
		 * now we need our own thingies
		 */

        EditBoxColors BGColor
        {
            get;
            set;
        }

        int YBorder
        {
            get;
            set;
        }
    

        int XBorder
        {
            get;
            set;
        }


        bool DoubleClickEnabled
        {
            get;
            set;
        }


        void CopyToClipBoard(bool cut);


        bool CanPasteFromClipboard
        {
            get;
        }


		void PasteFromClipBoard(bool		purgeSpecialChars);

        bool RTL { get; }
		bool ReadOnly
		{
			get;
			set;
		}

        bool HasSelection { get; }

        void InsertChar(char c);

		/// <summary>
		/// Each range edit has a plain-string overload and an EditContent overload. ReplaceSel
		/// applies the same to the selection, and ReplaceAll takes only EditContent plus a flag for
		/// leaving the caret at the start.
		/// </summary>
		void Replace(int effStart, int effEnd, string s);


        void Replace(int effStart, int effEnd, EditContent toInsert);


        void ReplaceSel(string s);

        void ReplaceSel(EditContent toInsert);

		void ReplaceAll(EditContent toInsert, bool caretAtStart);

		void RevertToBase(EditContent content);

        bool ApplyFormatting(Uniscribe.Attr newAttr);

        int SelStart { get; }

        int SelEnd { get; }

        int InsPos{get;}

        int SegmentPos(int effPos);

        bool IsFirstCapitalized { get; }


        void ToggleCase();


        bool Empty { get; }


        int ContentSize { get; }


        EditContent Content { get; }


        EditContent SelectedContent { get; }


		/// <summary>
		/// Omitted optional arguments are false. C# compiles defaults into each call site, so
		/// changing them here takes effect only once callers are rebuilt.
		/// </summary>
		void SetContent(EditContent content, bool RTL, bool includesSpellingFlags = false, bool grammarIngnoreOnce = false);

        Segment Segment { get; }


        bool Dirty
        {
            get;
            set;
        }


        void SetSelection(int effStart, int effEnd);


        void ClearSelection();


        void SelectAllText();


        bool Truncated
        {
            get;
            set;
        }

		bool TrackChanges
		{
			get;
			set;
		}

		void SetTrackingBase(EditContent content, bool adjustToWords);

		void SetCaret(int effPos);

		bool UpDownLeaves
		{
			get;
			set;
		}

		IAutoCorrectEnvironment AutoCorrectEnvironment
		{
			set;
		}

        bool HasSpellingProvider { get; }


        void SpellcheckRemainingItems();


        bool AllItemsSpellChecked { get; }


        /// <summary>
        /// word is an out value the method must set, while boundary is passed by ref, so the
        /// caller's rectangle goes in and may come back changed. GrammarErrorInPos has no word
        /// output.
        /// </summary>
        CachedSpellingError SpellingErrorInPos(Point screenPos, out string word, ref Rectangle boundary);
        CachedSpellingError GrammarErrorInPos(Point screenPos, ref Rectangle boundary);

        CachedSpellingError[] SpellingErrors
        {
            get;
            set;
        }

        void SendForGrammar(bool includesSpelling);


		int[] EnabledSignalHighlightDoubleClick
		{
			get;
			set;
		}

        bool RemoveHL(object key);
		bool ReplaceHLGuid(Guid oldKey, Guid newKey, int newType, string newText);
		void AppendHLList(HLObject[] value);
        void SetGrHL(Bridarix.Utils.Pair<uint, List<string>>[] value);
        string[] GrHLList(Point screenPos);

        
        HLObject[] HLList
        {
            get;
            set;
        }

        HLObject[] AddHLToSelection(HLObject toAdd);

        Guid TopMostCommentGuidAtPos(Point screenPos);

        /// <summary>
        /// Undo and Redo each accept one item or a list, and UndoRedoChanged reports a single
        /// IUndoRedo to subscribers.
        /// </summary>
        void Undo(IUndoRedo urItem);
        void Undo(List<IUndoRedo> urItems);
        void Redo(IUndoRedo urItem);
        void Redo(List<IUndoRedo> urItems);

        bool Overwrite { get; set; }

        Rectangle SelectionRectangle();

        IAutoCompleteSource AutoCompleteSource { get; set; }

        void ACKill();

        QueryAutoPickHandlerDelegate QueryAutoPickHandler { get; set; }

        void HLAutoPickItem(int effS, int effE);

        void ClearAutoPickItems();

        void ActivateAutoPickItem(int effS, int effE, bool activate);


        void Recycle();

        void MoveSelectedWordsRight();
        void MoveSelectedWordsLeft();




    }


    /// <summary>
    /// GetAutoCompleteItems returns a ReadOnlyCollection, so callers can read the items but cannot
    /// add or remove any.
    /// </summary>
    public interface IAutoCompleteSource
    {
        ReadOnlyCollection<AutoCompleteItem> GetAutoCompleteItems(string text, int caretPos, char[] triggerChars);

        /// <summary>
        /// Holds ACConfirmKeys flags, so several keys can be set at once, such as Enter | Tab
        /// (0x03).
        /// </summary>
        ACConfirmKeys ACConfirmKey { get; set; }

        AutoCompleteBehavior AutoCompleteBehavior
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Extends IEditBox, so a test object fits wherever an IEditBox is expected while also exposing
    /// the three Meter properties.
    /// </summary>
    public interface IEditBoxTest: IEditBox
    {
        Meter MDraw {get; set;}
        Meter MPaint {get; set; }
        Meter MAnalyse {get; set;}

        // Only with tests:
        void CaretNextChar();

        void CaretPrevChar();

        void CaretNextWord();

        void CaretPrevWord();

        void CaretLineDown();

        void CaretLineUp();

        void CaretLineStart();

        void CaretLineEnd();

        void CaretDocumentStart();

        void CaretDocumentEnd();

        void InsertTag(string name, EbTag.OpeningType open);

        void SetRangeCurly1(int effS, int effE, bool set);

        void SetRangeCurly2(int effS, int effE, bool set);

        bool LineEnd { get; }

        int LastX { get;}        

    }
}
