using System.Collections.Generic;

namespace Bridarix.EditBox
{
    /// <summary>
    /// One word sent to the spelling provider; ItemID names the word's item in the box.
    /// </summary>
    public class SpellingItem
    {
        public readonly int ItemID;
        public readonly string Text;

        public SpellingItem(int id, string text)
        {
            ItemID = id;
            Text = text;
        }
    }

    /// <summary>
    /// The provider's answer for one SpellingItem.
    /// </summary>
    public class SpellingResult
    {
        public readonly int ItemID;
        public readonly bool SpellingError;

        public SpellingResult(int itemID, bool spellingError)
        {
            ItemID = itemID;
            SpellingError = spellingError;
        }
    }

    /// <summary>
    /// The whole effective text sent for grammar checking under one request ID.
    /// </summary>
    public class GrammarItem
    {
        public readonly uint ItemID;
        public readonly string Text;

        public GrammarItem(uint id, string text)
        {
            ItemID = id;
            Text = text;
        }
    }

    /// <summary>
    /// The provider's answer for one GrammarItem; Errors may be null.
    /// </summary>
    public class GrammarResult
    {
        public readonly uint ItemID;
        public readonly IEnumerable<GrammarErrorRange> Errors;

        public GrammarResult(uint itemID, IEnumerable<GrammarErrorRange> errors)
        {
            ItemID = itemID;
            Errors = errors;
        }
    }

    /// <summary>
    /// A grammar error in effective offsets of the GrammarItem's text.
    /// </summary>
    public class GrammarErrorRange
    {
        public readonly int Start;
        public readonly int Length;

        public GrammarErrorRange(int start, int length)
        {
            Start = start;
            Length = length;
        }
    }
}
