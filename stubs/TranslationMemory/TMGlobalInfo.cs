// Stand-in for the outside TM library (MemoQ.TranslationMemory.Common): the description of a TM
// registered on this machine, as read from the description file of its TM folder
// (TranslationMemoryManager tells the folder layout).
using System;
using System.Globalization;
using MemoQ.Common.ResFx;

namespace MemoQ.TranslationMemory.Common
{
    /// <summary>
    /// A registered resource: a local TM (Directory set), a remote TM (Url set, Directory empty) or
    /// a Hunspell dictionary.
    /// </summary>
    public class TMGlobalInfo
    {
        public Guid Guid { get; internal set; }
        public string Name { get; internal set; }
        public string Directory { get; internal set; }
        public string Url { get; internal set; }
        public LanguagePair LanguagePair { get; internal set; }
        public bool AllowReverseLookup { get; internal set; }
        public ResourceType Type { get; internal set; }
    }

    /// <summary>
    /// The source and target language of a TM.
    /// </summary>
    public class LanguagePair
    {
        public TMLanguage Source { get; private set; }
        public TMLanguage Target { get; private set; }

        public LanguagePair(TMLanguage source, TMLanguage target)
        {
            Source = source;
            Target = target;
        }
    }

    /// <summary>
    /// A language by its code (e.g. "en", "de-AT"); the display name is the English culture name,
    /// or the code when the culture is unknown.
    /// </summary>
    public class TMLanguage
    {
        public string LangCode { get; private set; }
        public string DisplayName { get; private set; }

        public TMLanguage(string langCode)
        {
            LangCode = langCode;
            try
            {
                DisplayName = CultureInfo.GetCultureInfo(langCode).EnglishName;
            }
            catch (ArgumentException)
            {
                DisplayName = langCode;
            }
        }
    }
}
