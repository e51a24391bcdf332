/*
 * Shared declarations for the edit box: delegate types for its events and host callbacks, color
 * and text keys, autocomplete settings, and two small provider interfaces. None of these types
 * contains logic. IEditBox and IAutoCompleteSource are built from them, while hosts implement
 * ITextProvider and IAppearanceOptions to hand back a string or a Color for each enum key.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using MemoQ.CoreStructures;

namespace Bridarix.EditBox
{
    public delegate void TabPressedHandler(Control sender);
    public delegate void InsertionShortcutPressedHandler(int shortcutNum);
    public delegate void ItemSizeChangedHandler();
    public delegate void KeySoundHandler();
    public delegate void KeyPressedHandler(KeyEventArgs e);
    public delegate void MouseClickHandler(Control sender, MouseEventArgs m);
    public delegate void MouseDoubleClickHandler(Control sender, MouseEventArgs m);
    public delegate void CaretRunOutAtTopHandler(Control sender, int x);
    public delegate void CaretRunOutAtBottomHandler(Control sender, int x);
    public delegate void UndoRedoNotifier(IUndoRedo urItem);
    public delegate void SpellingCompleteDelegate(Control sender);
    /// <summary>
    /// Delegates that return a value back the events through which the box pulls answers from its
    /// host. When several handlers are subscribed, raising such an event yields only the last
    /// handler's result.
    /// </summary>
    public delegate bool HLMarkupDelegate();
    public delegate bool HLTooltipsForMarkedTextDelegate();
    
    public delegate int HLCursorIXDelegate();
    public delegate bool GridNavigationKeyHandler(KeyEventArgs e, bool test);
    public delegate bool? HiddenCursorDelegate(bool? val);
    public delegate bool TagInsModeDelegate();
    public delegate void TagInsertedOrRemovedDelegate();
    public delegate void SelectionChangedHandler();
    public delegate void SignalHighlightDoubleClickHandler(int HLType, int pos);
    /// <summary>
    /// Each handler must assign special before it returns, as C# requires for out parameters, and
    /// it returns a string alongside it.
    /// </summary>
    public delegate string TagTextHandler(InlineTag tag, InlineTagShowState tagState, out bool special);
    public delegate Dictionary<SERange, EbTag> GetInsertTagsHandler();
    /// <summary>
    /// Members have implicit values counted from zero, so Background6, placed last, is 33.
    /// Inserting a member in the middle would renumber every later one.
    /// </summary>
    public enum EditBoxColors
    {
        Background0,
        Background1,
        Background2,
        Background3,
        Background4,
        Background5,
        SelBackground,
        Text,
        SelText,
        InsertionText,
        DeletionText,
        Highlight0,
        Highlight1,
        Highlight2,
        Highlight3,
        Highlight4,
        Highlight5,
        Highlight6,
        Highlight7,
        Highlight8,
        Highlight9,
        Highlight10,
        Highlight11,
        Highlight12,
        HighlightGR,
        SegPartText,
        ITagBorder,
        ITagBackground,
        ITagText,
        SpecialITagBorder,
        SpecialITagBackground,
        SpecialITagText,
        UseBackColor,
        Background6
    }


    /// <summary>
    /// Keys passed to ITextProvider.GetText, which returns one string per member.
    /// </summary>
    public enum Texts
    {
        URGeneral,
        URType,
        URDelete,
        URDeleteSelection,
        URDeleteWord,
        URCut,
        URPaste,
        URMove,
        URFormat,
        URDrop,
        URAutoCorrect,
        URAutoComplete,
        URAutoPick,
        URReplace,
        URIME,
        URTOGGLECASE
    }

    public interface ITextProvider
    {
        string GetText(Texts what);
    }

    public delegate void FormatDisplayHandler();

    /// <summary>
    /// Mixed is 3, the bitwise union of Intext (1) and List (2), although the enum carries no Flags
    /// attribute.
    /// </summary>
    public enum AutoCompleteBehavior
    {
        None = 0,
        Intext = 1,
        List = 2,
        Mixed = 3
    }

    /// <summary>
    /// Flag bits combine: Enter | Space gives 0x05, and None (0) means no key is set.
    /// </summary>
    [FlagsAttribute]
    public enum ACConfirmKeys
    {
        None = 0x00,
        Enter = 0x01,
        Tab = 0x02,
        Space = 0x04,
        Punctuation = 0x08
    };

    /// <summary>
    /// Values are explicit and spaced by 100, so reordering members leaves their numbers unchanged.
    /// </summary>
    public enum ACHitTypes
    {
        AutoTranslatable = 100,
        NonTranslatable = 200,
        EmbeddedTB = 300,
        TB = 400,
        Muse = 500,
        LSC = 600,
        TBPlugin = 700,
        Other = 800

    }


    public interface IAppearanceOptions
    {
        Color GetColor(EditBoxColors ebColor);
    }
}
