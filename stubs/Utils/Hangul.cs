// Stand-in for the outside Hangul helper (Bridarix.Utils.Hangul) that the edit box uses on loaded text:
// composes conjoining jamo into precomposed syllables by the Unicode Hangul composition algorithm
// (Unicode Standard, chapter 3.12).
using System.Collections.Generic;
using System.Text;

namespace Bridarix.Utils
{
    public static class Hangul
    {
        private const int SBase = 0xAC00, LBase = 0x1100, VBase = 0x1161, TBase = 0x11A7;
        private const int LCount = 19, VCount = 21, TCount = 28, NCount = VCount * TCount, SCount = LCount * NCount;

        /// <summary>
        /// True if text holds a conjoining jamo (U+1100-U+11FF).
        /// </summary>
        public static bool HasJamo(string text)
        {
            foreach (char c in text)
                if (c >= 0x1100 && c <= 0x11FF)
                    return true;
            return false;
        }

        /// <summary>
        /// Composes leading consonant + vowel (+ trailing consonant) jamo, and an LV syllable +
        /// trailing consonant, into syllables; other characters stay. moves gets one entry per
        /// character of text: its index in the result, or -1 where it was absorbed into the
        /// syllable before it.
        /// </summary>
        public static string Compose(string text, List<int> moves)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (sb.Length > 0)
                {
                    int last = sb[sb.Length - 1];
                    int lIndex = last - LBase, vIndex = c - VBase;
                    if (lIndex >= 0 && lIndex < LCount && vIndex >= 0 && vIndex < VCount)
                    {
                        sb[sb.Length - 1] = (char)(SBase + (lIndex * VCount + vIndex) * TCount);
                        moves.Add(-1);
                        continue;
                    }
                    int sIndex = last - SBase, tIndex = c - TBase;
                    if (sIndex >= 0 && sIndex < SCount && sIndex % TCount == 0 && tIndex > 0 && tIndex < TCount)
                    {
                        sb[sb.Length - 1] = (char)(last + tIndex);
                        moves.Add(-1);
                        continue;
                    }
                }
                moves.Add(sb.Length);
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
