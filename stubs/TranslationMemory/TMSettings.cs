// Stand-in for the outside TM library (MemoQ.TranslationMemory.Common): the lookup settings that
// a query takes over through TMQueryInfo.SetFromSettings.
using System;
using MemoQ.TranslationMemory;

namespace MemoQ.TranslationMemory.Common
{
    /// <summary>
    /// How strictly inline tags must agree for a 100% match; plain-text lookups have no tags, so
    /// it changes nothing there.
    /// </summary>
    public enum TMITagStrictness
    {
        AllSameITagsAndAttributes = 0,
        Standard = 1,
        LookupAndTMEntryMapping = 2
    }

    public class TMSettings
    {
        /// <summary>
        /// Subtracted (percent) from hits whose TM entry is marked as aligned.
        /// </summary>
        public byte AlignmentPenalty { get; set; }
        /// <summary>
        /// Hits whose final rate (after penalties) is lower are dropped.
        /// </summary>
        public byte MatchThreshold { get; set; }
        public TMITagStrictness ITagStrictness { get; set; }
        /// <summary>
        /// This stand-in never changes hit texts, so the flag has no effect.
        /// </summary>
        public bool AdjustFuzzyHits { get; set; }
        /// <summary>
        /// When set, only hits it accepts are kept.
        /// </summary>
        public Predicate<TMHit> TMFilter { get; set; }
        /// <summary>
        /// Penalty (percent) per TM, matched by TM name; the first entry of a name counts.
        /// </summary>
        public TMTMPenalty[] TMPenalties { get; set; }

        public static TMSettings CreateNewWithDefaults()
        {
            return new TMSettings { MatchThreshold = 50, ITagStrictness = TMITagStrictness.Standard, AdjustFuzzyHits = true, TMPenalties = new TMTMPenalty[0] };
        }
    }

    public class TMTMPenalty
    {
        public byte Penalty { get; set; }
        public string TMName { get; set; }
    }
}
