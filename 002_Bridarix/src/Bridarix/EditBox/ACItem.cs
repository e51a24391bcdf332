/*
 * Holds one autocomplete suggestion: the two offsets OrigS and OrigE, the original content, the
 * content that would replace it, and the content shown in the list. All setters are private, so
 * the constructor sets every value and nothing here changes them afterwards.
 */
using System.Diagnostics.Contracts;

namespace Bridarix.EditBox
{
    using Uniscribe;

    /// <summary>
    /// Represents an autocomplete (AC) entry or suggestion
    /// </summary>
    internal class ACItem
    {
        internal int OrigS
        {
            get;
            private set;
        }
        internal int OrigE
        {
            get;
            private set;
        }
        internal EditContent Original
        {
            get;
            private set;
        }
        internal EditContent Replacement
        {
            get;
            private set;
        }
        internal EditContent Display
        {
            get;
            private set;
        }

        internal ACItem(int origS, int origE,
                        EditContent ecOriginal,
                        EditContent ecReplace,
                        EditContent ecDisplay)
        {
            OrigS = origS;
            OrigE = origE;
            Original = ecOriginal;
            Replacement = ecReplace;
            Display = ecDisplay;
        }
    }
}
