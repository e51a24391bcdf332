// Stand-in for the outside language helpers (Bridarix.Utils.Language, Bridarix.Utils.LanguageData)
// that the edit box takes as its editing language: a code of an ISO 639-2 three-letter language and an
// optional region ("ger-DE", "eng"), mapped to a .NET culture name for case changes.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bridarix.Utils
{
    /// <summary>
    /// A language given by its code: three letters (ISO 639-2), optionally "-" and a region.
    /// </summary>
    [Serializable]
    public class Language
    {
        /// <summary>
        /// The code as given, e.g. "ger-DE".
        /// </summary>
        public string LangCode { get; private set; }

        /// <summary>
        /// The major language as ISO 639-2/B, lower case: "ger" for "ger-DE" and for "deu-AT".
        /// </summary>
        public string MajorLang { get; private set; }

        public Language(string code)
        {
            LangCode = code;
            int dash = code.IndexOf('-');
            MajorLang = LanguageData.ToBibliographic((dash < 0 ? code : code.Substring(0, dash)).ToLowerInvariant());
        }

        public override string ToString()
        {
            return LangCode;
        }
    }

    /// <summary>
    /// Maps three-letter language codes to .NET culture names.
    /// </summary>
    public static class LanguageData
    {
        // ISO 639-2 languages whose bibliographic (B) code differs from the terminology (T) code,
        // which is what CultureInfo.ThreeLetterISOLanguageName gives.
        private static readonly string[,] bToT =
        {
            { "alb", "sqi" }, { "arm", "hye" }, { "baq", "eus" }, { "bur", "mya" }, { "chi", "zho" },
            { "cze", "ces" }, { "dut", "nld" }, { "fre", "fra" }, { "geo", "kat" }, { "ger", "deu" },
            { "gre", "ell" }, { "ice", "isl" }, { "mac", "mkd" }, { "mao", "mri" }, { "may", "msa" },
            { "per", "fas" }, { "rum", "ron" }, { "slo", "slk" }, { "tib", "bod" }, { "wel", "cym" },
        };

        private static Dictionary<string, string> neutralByT;

        internal static string ToBibliographic(string code)
        {
            for (int i = 0; i < bToT.GetLength(0); i++)
                if (bToT[i, 1] == code)
                    return bToT[i, 0];
            return code;
        }

        private static string toTerminology(string code)
        {
            for (int i = 0; i < bToT.GetLength(0); i++)
                if (bToT[i, 0] == code)
                    return bToT[i, 1];
            return code;
        }

        /// <summary>
        /// Returns the culture name for a code of three letters and an optional region: "ger-DE" gives
        /// "de-DE", "gre" gives "el", "deu-AT" gives "de-AT". Throws ArgumentException for a language
        /// no culture of this machine has.
        /// </summary>
        public static string GetLocaleCodeFromIsoCode3Letter(string code)
        {
            int dash = code.IndexOf('-');
            string major = toTerminology((dash < 0 ? code : code.Substring(0, dash)).ToLowerInvariant());
            lock (bToT)
            {
                if (neutralByT == null)
                {
                    neutralByT = new Dictionary<string, string>();
                    // The shortest name wins: "zh" rather than "zh-Hans".
                    foreach (CultureInfo ci in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
                    {
                        string known;
                        if (ci.Name.Length != 0 && (!neutralByT.TryGetValue(ci.ThreeLetterISOLanguageName, out known) || ci.Name.Length < known.Length))
                            neutralByT[ci.ThreeLetterISOLanguageName] = ci.Name;
                    }
                }
            }
            string name;
            if (!neutralByT.TryGetValue(major, out name))
                throw new ArgumentException("Unknown language code: " + code);
            return dash < 0 ? name : name + code.Substring(dash);
        }
    }
}
