// Stand-in for the outside TM engine (MemoQ.TranslationMemory): opens a local TM folder (see
// TranslationMemoryManager) and looks segments up in its entries. The entries are the TMX file
// entries.tmx in the folder: each <tu> holds a <tuv xml:lang="..."><seg>...</seg></tuv> for the
// TM's source and target language; <prop type="x-aligned">true</prop> in a <tu> marks an entry
// that came from alignment.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using MemoQ.CoreStructures;
using MemoQ.TranslationMemory.Common;

namespace MemoQ.TranslationMemory
{
    public class TranslationMemory : IDisposable
    {
        internal const string EntriesFile = "entries.tmx";

        private static bool initialized;

        private List<TMEntry> entries;

        private TranslationMemory(TMGlobalInfo info, List<TMEntry> entries)
        {
            Info = info;
            this.entries = entries;
        }

        public TMGlobalInfo Info { get; private set; }

        /// <summary>
        /// Prepares the engine; call once before Open, more calls do nothing.
        /// </summary>
        public static void InitModule()
        {
            initialized = true;
        }

        /// <summary>
        /// Opens the TM in the folder; throws when the folder, its description or its entries are
        /// missing or unreadable.
        /// </summary>
        public static TranslationMemory Open(string directory)
        {
            if (!initialized)
                throw new InvalidOperationException("The TM module is not initialized.");
            TMGlobalInfo info = TranslationMemoryManager.ReadDescription(directory);
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(directory, EntriesFile));
            List<TMEntry> entries = new List<TMEntry>();
            foreach (XmlElement tu in doc.SelectNodes("/tmx/body/tu"))
            {
                XmlElement source = null, target = null;
                foreach (XmlElement tuv in tu.SelectNodes("tuv"))
                {
                    string lang = tuv.GetAttribute("xml:lang");
                    if (source == null && sameLanguage(lang, info.LanguagePair.Source.LangCode))
                        source = tuv;
                    else if (target == null && sameLanguage(lang, info.LanguagePair.Target.LangCode))
                        target = tuv;
                }
                if (source == null || target == null)
                    continue;
                XmlNode aligned = tu.SelectSingleNode("prop[@type='x-aligned']");
                entries.Add(new TMEntry(segText(source), segText(target), aligned != null && aligned.InnerText.Trim() == "true"));
            }
            return new TranslationMemory(info, entries);
        }

        /// <summary>
        /// A new query session on this TM; the flags and the user are not used by this stand-in.
        /// </summary>
        public QuerySession GetQuerySession(bool exclusive, bool readOnly, string user, bool noLog)
        {
            if (entries == null)
                throw new ObjectDisposedException(Info.Name);
            return new QuerySession(Info.Name, entries);
        }

        /// <summary>
        /// Closes the TM; it cannot be queried afterwards.
        /// </summary>
        public void Dispose()
        {
            entries = null;
        }

        private static bool sameLanguage(string tmxLang, string code)
        {
            return string.Equals(tmxLang, code, StringComparison.OrdinalIgnoreCase)
                || tmxLang.StartsWith(code + "-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The plain text of the seg element; inline tag codes (bpt, ept, ph, it, ut) are left out.
        /// </summary>
        private static string segText(XmlElement tuv)
        {
            StringBuilder sb = new StringBuilder();
            XmlNode seg = tuv.SelectSingleNode("seg");
            if (seg != null)
                appendText(seg, sb);
            return sb.ToString();
        }

        private static void appendText(XmlNode node, StringBuilder sb)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlCharacterData && !(child is XmlComment))
                    sb.Append(child.Value);
                else if (child.Name == "hi" || child.Name == "sub")
                    appendText(child, sb);
            }
        }
    }

    internal class TMEntry
    {
        public readonly string Source;
        public readonly string Target;
        public readonly bool Aligned;

        public TMEntry(string source, string target, bool aligned)
        {
            Source = source;
            Target = target;
            Aligned = aligned;
        }
    }

    public static class DisposableExtensions
    {
        /// <summary>
        /// Disposes the object; errors are logged, never thrown.
        /// </summary>
        public static void TryDispose(this IDisposable disposable)
        {
            try
            {
                disposable.Dispose();
            }
            catch (Exception ex)
            {
                Bridarix.Utils.Log.WriteError("Dispose failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Lookup options of a query session; this stand-in has none to set.
    /// </summary>
    public class LSCOptions
    {
    }

    /// <summary>
    /// The settings of one lookup, taken over from TMSettings.
    /// </summary>
    public class TMQueryInfo
    {
        public bool ReverseLookup { get; set; }
        internal TMSettings Settings { get; private set; }

        public TMQueryInfo()
        {
            Settings = TMSettings.CreateNewWithDefaults();
        }

        public void SetFromSettings(TMSettings settings)
        {
            Settings = new TMSettings
            {
                AlignmentPenalty = settings.AlignmentPenalty,
                MatchThreshold = settings.MatchThreshold,
                ITagStrictness = settings.ITagStrictness,
                AdjustFuzzyHits = settings.AdjustFuzzyHits,
                TMFilter = settings.TMFilter,
                TMPenalties = settings.TMPenalties ?? new TMTMPenalty[0]
            };
        }
    }

    /// <summary>
    /// One hit: the TM entry side that matched the looked-up text (SourceText), its translation
    /// (TargetText), the rate after penalties and the TM it came from.
    /// </summary>
    public class TMHit
    {
        public int MatchRate { get; internal set; }
        public string SourceText { get; internal set; }
        public string TargetText { get; internal set; }
        public string TMName { get; internal set; }
        /// <summary>
        /// True when the TM's target side matched (reverse lookup).
        /// </summary>
        public bool Reverse { get; internal set; }
    }

    public class TMSegmentLookupResult
    {
        private readonly List<TMHit> hits = new List<TMHit>();

        public IEnumerable<TMHit> TMHits
        {
            get { return hits; }
        }

        internal void Add(TMHit hit)
        {
            hits.Add(hit);
        }
    }

    public class QuerySession : IDisposable
    {
        private static readonly Regex tokenPattern = new Regex(@"\w+|[^\w\s]");

        private readonly string tmName;
        private List<TMEntry> entries;

        internal QuerySession(string tmName, List<TMEntry> entries)
        {
            this.tmName = tmName;
            this.entries = entries;
        }

        /// <summary>
        /// Matches the segment against the source side of every entry, or the target side when
        /// reverse is true. Rate = 100 * (1 - edit distance / word count of the longer text),
        /// counted on words and punctuation, a differing word costing the share of its letters that
        /// differ; only the same text (spacing aside) scores 100. The TM's penalty (by TM name) and,
        /// for aligned entries, the alignment penalty are subtracted; hits below the match threshold
        /// are dropped. The context id and the neighbouring segments are not used.
        /// </summary>
        public TMSegmentLookupResult LookupSegment(Segment segment, TMQueryInfo queryInfo, bool reverse, string contextId, Segment previous, Segment next, LSCOptions options)
        {
            if (entries == null)
                throw new ObjectDisposedException(tmName);
            TMSettings settings = queryInfo.Settings;
            int tmPenalty = 0;
            TMTMPenalty penalty = Array.Find(settings.TMPenalties, p => p.TMName == tmName);
            if (penalty != null)
                tmPenalty = penalty.Penalty;

            string query = normalize(segment.Text.StoredText);
            string[] queryTokens = tokens(query);
            TMSegmentLookupResult result = new TMSegmentLookupResult();
            foreach (TMEntry entry in entries)
            {
                string text = reverse ? entry.Target : entry.Source;
                int rate = matchRate(query, queryTokens, normalize(text)) - tmPenalty - (entry.Aligned ? settings.AlignmentPenalty : 0);
                if (rate <= 0 || rate < settings.MatchThreshold)
                    continue;
                TMHit hit = new TMHit { MatchRate = rate, SourceText = text, TargetText = reverse ? entry.Source : entry.Target, TMName = tmName, Reverse = reverse };
                if (settings.TMFilter == null || settings.TMFilter(hit))
                    result.Add(hit);
            }
            return result;
        }

        public void Dispose()
        {
            entries = null;
        }

        private static string normalize(string text)
        {
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        private static string[] tokens(string text)
        {
            MatchCollection matches = tokenPattern.Matches(text);
            string[] result = new string[matches.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = matches[i].Value;
            return result;
        }

        private static int matchRate(string query, string[] queryTokens, string text)
        {
            if (query == text)
                return 100;
            string[] textTokens = tokens(text);
            int longer = Math.Max(queryTokens.Length, textTokens.Length);
            if (longer == 0)
                return 0;
            double distance = editDistance(queryTokens, textTokens);
            return Math.Min(99, (int)Math.Floor(100 * (1 - distance / longer)));
        }

        /// <summary>
        /// Word-level edit distance; substituting one word for another costs their letter-level
        /// distance divided by the longer word's length (0..1).
        /// </summary>
        private static double editDistance(string[] a, string[] b)
        {
            double[] prev = new double[b.Length + 1];
            double[] cur = new double[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
                prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    double substitute = prev[j - 1] + (double)letterDistance(a[i - 1], b[j - 1]) / Math.Max(a[i - 1].Length, b[j - 1].Length);
                    cur[j] = Math.Min(substitute, Math.Min(prev[j], cur[j - 1]) + 1);
                }
                double[] t = prev;
                prev = cur;
                cur = t;
            }
            return prev[b.Length];
        }

        private static int letterDistance(string a, string b)
        {
            if (a == b)
                return 0;
            int[] prev = new int[b.Length + 1];
            int[] cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
                prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                    cur[j] = Math.Min(prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1), Math.Min(prev[j], cur[j - 1]) + 1);
                int[] t = prev;
                prev = cur;
                cur = t;
            }
            return prev[b.Length];
        }
    }
}
