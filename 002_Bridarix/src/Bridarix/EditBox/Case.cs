/*
 * Cycles a selected text through its case variants for the edit box. A Case is built for one
 * Language and takes that locale's TextInfo. Toggled converts a string to one of four case states.
 * German and Greek get per-character handling: German ß expands to SS and the expansion is
 * reported in insDel, and Greek uses final sigma and drops accents in capitals. NextToggle keeps
 * the original content as variant 0 and lets addToggledVariant append each distinct converted
 * text, realigning attributes, highlights, tags and caret positions when the length changes. Later
 * calls step through the stored variants in a ring.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Uniscribe;
using Bridarix.Utils;
using System.Globalization;

namespace Bridarix.EditBox
{
    public class Case
    {
        /// <summary>
        /// Snapshot of one variant. It holds the text, its per-character attrs and hls arrays, its
        /// tags, and the selection base and insertion position to restore when this variant is
        /// shown.
        /// </summary>
        private struct ToggleItem
        {
            internal string text;
            internal Attr[] attrs;
            internal InlineObject[] tags;
            internal HLObject[] hls;
            internal int selBase;
            internal int insPos;

            internal ToggleItem(EditContent content, int selBase, int insPos)
            {
                text = content.Text;
                attrs = content.Attrs;
                tags = content.Tags;
                hls = content.HLs;
                this.selBase = selBase;
                this.insPos = insPos;
            }

            internal ToggleItem(string text, Attr[] attrs, InlineObject[] tags, HLObject[] hls, int selBase, int insPos)
            {
                this.text = text;
                this.attrs = attrs;
                this.tags = tags;
                this.hls = hls;
                this.selBase = selBase;
                this.insPos = insPos;
            }

            internal EditContent Content
            {
                get
                {
                    return new EditContent(text, attrs, tags, hls).Clone() as EditContent;
                }
            }
        }

        public enum State
        {
            allcaps,
            nocaps,
            wordcaps,
            firstcap
        }

        private Language language;
        private TextInfo ti;
        private List<ToggleItem> toggledVariants = new List<ToggleItem>();
        /// <summary>
        /// Index into toggledVariants of the variant last returned; 0 is the original text.
        /// </summary>
        private int actualToggled;
        /// <summary>
        /// When true, the next NextToggle discards the stored variants and rebuilds them from the
        /// content it receives.
        /// </summary>
        internal bool StartNewToggleCycle = true;
        /// <summary>
        /// The _ebOrigin of the content that started the current cycle, stamped onto every variant
        /// handed out.
        /// </summary>
        private Guid ebOrigin = Guid.Empty;

        public Case(Language language)
        {
            this.language = language;
            // The invariant culture stays in use when the language's locale code cannot produce a
            // CultureInfo, because the empty catch swallows that failure.
            CultureInfo ci = CultureInfo.InvariantCulture;
            try
            {
                ci = new System.Globalization.CultureInfo(LanguageData.GetLocaleCodeFromIsoCode3Letter(language.LangCode));
            }
            catch
            {
            }
            ti = ci.TextInfo;
        }

        public string Toggled(string text, State state)
        {
            short[] dummy;
            return Toggled(text, state, out dummy);
        }

        /// <summary>
        /// Returns the text in the given state. Empty or whitespace-only text comes back unchanged.
        /// insDel is non-null only on the German path when a ß was expanded, and then holds, per
        /// source character, how many extra characters follow it in the result.
        /// </summary>
        public string Toggled(string text, State state, out short[] insDel)
        {
            insDel = null;

            if (text.Trim().Length == 0)
                return text;

            // Number of leading whitespace characters, which is also the index of the first
            // visible character; for "  abc" this gives 2.
            int firstCharIx = text.Length - text.TrimStart().Length;

            if (language.MajorLang == "ger")
            {
                StringBuilder sb = new StringBuilder(text.Length);
                bool metSharp = false;

                insDel = new short[text.Length]; // is initialized with 0s
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    char lc = ti.ToLower(c);
                    insDel[i] = 0;
                    // A word starts at index 0, after whitespace, or after U+FFFC, the Unicode
                    // object replacement character.
                    bool firstOfWord = i == 0 || Char.IsWhiteSpace(text[i - 1]) || text[i - 1] == '\uFFFC';
                    switch (state)
                    {
                        case State.allcaps:
                            // ß is written as "SS" in capitals, adding one character. For "groß"
                            // the result is "GROSS" and insDel is {0,0,0,1}.
                            if (c == /*ß*/223)
                            {
                                sb.Append("SS");
                                insDel[i] = 1;
                                metSharp = true;
                            }
                            else
                                sb.Append(ti.ToUpper(c));
                            break;

                        case State.nocaps:
                            sb.Append(lc);
                            break;

                        case State.firstcap:
                            // Only the first non-whitespace character is title-cased, and all
                            // other characters are lowered.
                            if (i == firstCharIx)
                                sb.Append(ti.ToTitleCase(c.ToString()));
                            else
                                sb.Append(lc);
                            break;

                        case State.wordcaps:
                            if (firstOfWord)
                                sb.Append(ti.ToTitleCase(c.ToString()));
                            else
                                sb.Append(lc);
                            break;

                        default:
                            sb.Append(c);
                            break;
                    }
                }

                // Dropping the array when no ß was met lets callers take null to mean that the
                // result has the same length as the input.
                if (!metSharp)
                    insDel = null;

                return sb.ToString();
            }

            if (language.MajorLang == "gre")
            {
                StringBuilder res = new StringBuilder(text.Length);
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    bool firstOfWord = i == 0 || Char.IsWhiteSpace(text[i - 1]) || text[i - 1] == '\uFFFC';
                    // A capital sigma at the end of a word (of the text, or before anything but a
                    // letter: whitespace, punctuation, a tag) lowers to final ς.
                    char lower = c == 931/*Σ*/ && (i == text.Length - 1 || !char.IsLetter(text[i + 1])) ? 'ς' : ti.ToLower(c);
                    switch (state)
                    {
                        case State.allcaps:
                            // we want to omit the accents in caps toggle for Greek
                            const string accentsS = "άέήίόύώΆΈΉΊΌΎΏΐΰ";
                            const string accentsR = "ΑΕΗΙΟΥΩΑΕΗΙΟΥΩΪΫ";
                            int ix = accentsS.IndexOf(c);
                            res.Append(ix == -1 ? ti.ToUpper(c) : accentsR[ix]);
                            break;

                        case State.nocaps:
                            res.Append(lower);
                            break;

                        case State.firstcap:
                            if (i == firstCharIx)
                                res.Append(ti.ToTitleCase(c.ToString()));
                            else
                                res.Append(lower);
                            break;

                        case State.wordcaps:
                            if (firstOfWord)
                                res.Append(ti.ToTitleCase(c.ToString()));
                            else
                                res.Append(lower);
                            break;

                        default:
                            res.Append(c);
                            break;
                    }
                }
                return res.ToString();
            }

            switch (state)
            {
                case State.allcaps:
                    return ti.ToUpper(text);
                case State.nocaps:
                    return ti.ToLower(text);
                case State.firstcap:
                    // Takes the title-cased text up to and including the first visible character
                    // and the lowered text after it. For "  hello WORLD", with firstCharIx 2, this
                    // gives "  H" + "ello world".
                    return ti.ToTitleCase(text).Substring(0, firstCharIx + 1) + ti.ToLower(text).Substring(firstCharIx + 1);
                case State.wordcaps:
                    // ToTitleCase leaves words written wholly in capitals unchanged, so the text is
                    // lowered first.
                    return ti.ToTitleCase(ti.ToLower(text));
                default:
                    return text;
            }
        }

        /// <summary>
        /// Converts the original text (variant 0) to the given state and appends the result unless
        /// the same text is already stored. The list therefore holds distinct texts only.
        /// </summary>
        private void addToggledVariant(State state, int start, int selBase2Restore, int insPos2Restore)
        {
            short[] insDel;
            // Also add to toggledVariants
            string toggled = Toggled(toggledVariants[0].text, state, out insDel);
            if (toggledVariants.Exists(v => v.text == toggled))
                return;

            // Something (e.g. the German ss) was replaced by more/less characters
            // Calculate the related attr, tag, hl positions
            if (insDel != null)
            {
                List<Attr> attrs = new List<Attr>(toggledVariants[0].attrs);
                List<InlineObject> tags = new List<InlineObject>(toggledVariants[0].tags);
                List<HLObject> hls = new List<HLObject>(toggledVariants[0].hls);
                // Walking from the end keeps the indexes below i valid while entries are inserted
                // at i. For "Straße" in allcaps, the ß at 4 gets its attr and hl entries
                // duplicated so both S letters share them.
                for (int i = insDel.Length - 1; i >= 0; i--)
                {
                    short shift = insDel[i];
                    if (shift != 0)
                    {
                        if (shift > 0)
                            for (int j = 0; j < shift; j++)
                            {
                                attrs.Insert(i, attrs[i]);
                                hls.Insert(i, hls[i]);
                            }
                        else
                            if (shift == -1)
                        {
                            attrs.RemoveAt(i);
                            hls.RemoveAt(i);
                        }

                        // Insert/Delete Pos
                        if (insPos2Restore > start + i)
                            insPos2Restore += shift;
                        if (selBase2Restore > start + i)
                            selBase2Restore += shift;

                        // Shift followers of Tags (their Pos counts from the selection start, like i)
                        for (int j = 0; j < tags.Count; j++)
                            if (tags[j].Pos > i)
                            {
                                // Changing a clone and storing it in the copied list avoids
                                // writing Pos on the tag objects held in variant 0's array.
                                InlineObject tag = (InlineObject)tags[j].Clone();
                                tag.Pos += shift;
                                tags[j] = tag;
                            }
                    }
                }
                toggledVariants.Add(new ToggleItem(toggled, attrs.ToArray(), tags.ToArray(), hls.ToArray(), selBase2Restore, insPos2Restore));
            }
            else
                toggledVariants.Add(new ToggleItem(toggled, toggledVariants[0].attrs, toggledVariants[0].tags, toggledVariants[0].hls, selBase2Restore, insPos2Restore));
        }

        /// <summary>
        /// Returns the next case variant of content and sets both ref positions to that variant's
        /// saved values. It returns null, leaving the refs as given, when no state changes the
        /// text, for example digits only.
        /// </summary>
        public EditContent NextToggle(EditContent content, int start, ref int selBase2Restore, ref int insPos2Restore)
        {
            string text = content.Text;
            // A new cycle also starts when the box's current text is none of the stored variants,
            // as after the text was edited.
            if (StartNewToggleCycle || !toggledVariants.Exists(v => v.text == text))
            {
                ebOrigin = content._ebOrigin;
                toggledVariants.Clear();
                toggledVariants.Add(new ToggleItem(content, selBase2Restore, insPos2Restore));

                actualToggled = 0;

                // Order of the cycle: original, lower, first capital, word capitals, all capitals.
                // For "Hello world", the firstcap result equals the original and is skipped.
                addToggledVariant(State.nocaps, start, selBase2Restore, insPos2Restore);
                addToggledVariant(State.firstcap, start, selBase2Restore, insPos2Restore);
                addToggledVariant(State.wordcaps, start, selBase2Restore, insPos2Restore);
                addToggledVariant(State.allcaps, start, selBase2Restore, insPos2Restore);

                // Starting at 1 makes the first toggle already change the text.
                if (toggledVariants.Count > 1)
                    actualToggled = 1;
            }
            else
            {
                // Once past the last variant, the index wraps to 0 and the original text returns.
                actualToggled++;
                if (actualToggled >= toggledVariants.Count)
                    actualToggled = 0;
            }

            if (toggledVariants.Count > 1)
            {
                selBase2Restore = toggledVariants[actualToggled].selBase;
                insPos2Restore = toggledVariants[actualToggled].insPos;
                EditContent ec = toggledVariants[actualToggled].Content;
                ec._ebOrigin = ebOrigin;
                return ec;
            }
            return null;
        }
    }
}
