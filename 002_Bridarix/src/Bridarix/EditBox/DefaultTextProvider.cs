/*
 * Maps each undo and redo text ID to a fixed English caption, and only two of the captions carry a
 * {0} placeholder.
 */
namespace Bridarix.EditBox
{
	/// <summary>
	/// Default texts, in English
	/// </summary>
	class DefaultTextProvider : ITextProvider
	{
		#region ITextProvider Members

		public string GetText(Texts what)
		{
			switch(what)
			{
					// undo and redo
				case Texts.URType:						return "Type: \"{0}\"";
				case Texts.URDelete:					return "Delete";
				case Texts.URDeleteSelection:			return "Delete selection";
				case Texts.URDeleteWord:				return "Delete word";
				case Texts.URCut:						return "Cut";
				case Texts.URPaste:						return "Paste";
				case Texts.URMove:						return "Move";
				case Texts.URFormat:					return "Format";
				case Texts.URDrop:						return "Drag and drop";
				case Texts.URAutoCorrect:				return "AutoCorrect";
				case Texts.URAutoComplete:				return "AutoComplete";
				case Texts.URAutoPick:					return "AutoPick";
				case Texts.URReplace:					return "Replace";
				case Texts.URIME:						return "IME input: \"{0}\"";
				case Texts.URTOGGLECASE:				return "Toggle case";
				// Any ID without a case, including one added to Texts later, ends here and throws
				// rather than yielding an empty caption.
				default:
					throw new System.InvalidOperationException("Forgotten text ID");
			}

		}

		#endregion
	}
}
