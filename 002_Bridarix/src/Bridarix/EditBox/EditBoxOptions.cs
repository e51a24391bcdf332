/*
 * EditBoxOptions holds the settings an edit box draws and behaves by. Character-style flags, the
 * non-printable and read-only switches and the debugging switches are packed as single bits of one
 * unsigned integer. FontKey reads and writes the low style bits as one value, and its setter keeps
 * subscript and superscript from both being on. GetColor resolves a colour in three steps: the
 * UseBackColor slot, then an optional appearance-options provider, then a built-in default table
 * filled by the constructor. Tag captions come from an optional handler delegate that gets the
 * current TagState, and the result is truncated.
 */
using System.Collections.Generic;
using System.Drawing;
using MemoQ.CoreStructures;

namespace Bridarix.EditBox
{
    /// <summary>
    /// Class that parametrizes how EditBox draws and behaves (according to BPAZ input).
    /// </summary>
    public class EditBoxOptions
    {
        /// <summary>
        /// The default colour table must exist before any GetColor call, and tags start in the
        /// KeepKnown show state.
        /// </summary>
        public EditBoxOptions()
        {
            _defaultColors = new Dictionary<EditBoxColors, Color>();
            // The table is filled with Dictionary.Add, which throws on a duplicate key, so this
            // must run once, on the fresh dictionary only.
            this._InitDefaultColors();
            _tagState = InlineTagShowState.KeepKnown;
        }

        #region values determined by BP input

        /// <summary>
        /// Bit layout: 0 Bold, 1 Italic, 2 Underline, 3 Subscript, 4 Superscript, 5
        /// ShowNonPrintable, 6 ReadOnly, and 16 to 25 the debugging switches; this class reads and
        /// writes no other bits.
        /// </summary>
        private uint field1 = 0;
        public bool Bold
        {
            get { return BitField.getbit(field1, 0); }
            set { BitField.setbit(ref field1, 0, value); }
        }
        public bool Italic
        {
            get { return BitField.getbit(field1, 1); }
            set { BitField.setbit(ref field1, 1, value); }
        }
        public bool Underline
        {
            get { return BitField.getbit(field1, 2); }
            set { BitField.setbit(ref field1, 2, value); }
        }
        public bool Subscript
        {
            get { return BitField.getbit(field1, 3); }
            set
            {
                // Turning subscript on clears the superscript bit so the two are never set
                // together; turning it off leaves superscript as it was.
                BitField.setbit(ref field1, 3, value);
                if (value) BitField.setbit(ref field1, 4, false);
            }
        }
        public bool Superscript
        {
            get { return BitField.getbit(field1, 4); }
            set
            {
                // Mirror of Subscript: turning superscript on clears bit 3.
                BitField.setbit(ref field1, 4, value);
                if (value) BitField.setbit(ref field1, 3, false);
            }
        }
        public uint FontKey
        {
            get { return BitField.getfield(field1, 0, 5); }
            set
            {
                // The previous flags are saved because a raw field write can set bits 3 and 4
                // together, and the conflict is resolved by what was on before.
                bool oldSub = Subscript;
                bool oldSup = Superscript;
                BitField.setfield(ref field1, 0, 5, value);
                // The flag that was on before is dropped in favour of the newly requested one. For
                // example, with only subscript on, a value that sets both ends as superscript
                // only; with only superscript on, it ends as subscript only; with neither on
                // before, subscript is kept.
                if (Subscript && Superscript)
                {
                    if (oldSub & !oldSup) Subscript = false;
                    else Superscript = false;
                }
            }
        }
        public bool ShowNonPrintable
        {
            get { return BitField.getbit(field1, 5); }
            set { BitField.setbit(ref field1, 5, value); }
        }
        public bool ReadOnly
        {
            get { return BitField.getbit(field1, 6); }
            set { BitField.setbit(ref field1, 6, value); }
        }

	    /// <summary>
	    /// Starts as Transparent and is what GetColor returns for the UseBackColor slot.
	    /// </summary>
	    private Color _backColor = Color.Transparent;

	    internal Color BackColor
	    {
		    get { return _backColor; }
		    set { _backColor = value;}
	    }

        /// <summary>
        /// May be null, in which case GetColor goes straight to the built-in defaults.
        /// </summary>
        private IAppearanceOptions _ao;
        public IAppearanceOptions AppearanceOptions
        {
            get { return _ao; }
            set { _ao = value; }
        }

        private EditBoxColors _bgColor = EditBoxColors.Background0;
        public EditBoxColors BGColor
        {
            get { return _bgColor; }
            set { _bgColor = value; }
        }

        private Dictionary<EditBoxColors, Color> _defaultColors;

        /// <summary>
        /// A Transparent answer from the provider counts as no override and falls through to the
        /// table, and a slot with no default gives Transparent. For example, Highlight5 with a
        /// provider answering Transparent yields LightCyan.
        /// </summary>
        public Color GetColor(EditBoxColors cix)
        {
            // UseBackColor bypasses both the provider and the table, so BackColor alone decides
            // it.
            if (cix == EditBoxColors.UseBackColor) return this.BackColor;
            if (this._ao != null)
            {
                Color c = this._ao.GetColor(cix);
                if (c != Color.Transparent) return c;
            }
            if (this._defaultColors.ContainsKey(cix)) return this._defaultColors[cix];
            return Color.Transparent;
        }

        private void _InitDefaultColors()
        {
            // Entries taken from SystemColors follow the operating-system colour scheme, while the
            // FromArgb entries stay fixed.
            _defaultColors.Add(EditBoxColors.Background0, SystemColors.Window);
            _defaultColors.Add(EditBoxColors.Background1, Color.FromArgb(200, 235, 255));
            _defaultColors.Add(EditBoxColors.Background2, Color.FromArgb(240, 240, 240));
            _defaultColors.Add(EditBoxColors.Background3, Color.FromArgb(190, 225, 245));
            _defaultColors.Add(EditBoxColors.Background4, Color.FromArgb(192, 255, 192));
            _defaultColors.Add(EditBoxColors.Background5, Color.FromArgb(248,248,248));

            _defaultColors.Add(EditBoxColors.SelBackground, SystemColors.Highlight);
            _defaultColors.Add(EditBoxColors.Highlight0, Color.Red);
            _defaultColors.Add(EditBoxColors.Highlight1, Color.Pink);
            _defaultColors.Add(EditBoxColors.Highlight2, Color.Plum);
            _defaultColors.Add(EditBoxColors.Highlight3, Color.Orange);
            _defaultColors.Add(EditBoxColors.Highlight4, Color.Red);
            _defaultColors.Add(EditBoxColors.Highlight5, Color.LightCyan);
            _defaultColors.Add(EditBoxColors.Highlight6, Color.FromArgb(255,70,40));
            _defaultColors.Add(EditBoxColors.Highlight7, Color.FromArgb(100, 220, 230));
            _defaultColors.Add(EditBoxColors.Highlight8, Color.FromArgb(255, 175, 100));
            _defaultColors.Add(EditBoxColors.Highlight9, Color.FromArgb(246, 114, 114));
            _defaultColors.Add(EditBoxColors.Highlight10, Color.FromArgb(51, 220, 150));
            _defaultColors.Add(EditBoxColors.Highlight11, Color.FromArgb(51, 220, 150));
            _defaultColors.Add(EditBoxColors.Highlight12, Color.CornflowerBlue);
            _defaultColors.Add(EditBoxColors.HighlightGR, Color.GreenYellow);
            _defaultColors.Add(EditBoxColors.Text, SystemColors.WindowText);
            _defaultColors.Add(EditBoxColors.SelText, SystemColors.HighlightText);
            _defaultColors.Add(EditBoxColors.InsertionText, Color.Red);
            _defaultColors.Add(EditBoxColors.DeletionText, Color.Red);
            _defaultColors.Add(EditBoxColors.SegPartText, Color.DarkViolet);
            _defaultColors.Add(EditBoxColors.ITagBackground, Color.FromArgb(150,160,195));
            _defaultColors.Add(EditBoxColors.ITagBorder, Color.FromArgb(10, 80, 160));
            _defaultColors.Add(EditBoxColors.ITagText, Color.White);
            _defaultColors.Add(EditBoxColors.SpecialITagBackground, Color.LightGray);
            _defaultColors.Add(EditBoxColors.SpecialITagBorder, Color.Red);
            _defaultColors.Add(EditBoxColors.SpecialITagText, Color.DarkMagenta);
			_defaultColors.Add(EditBoxColors.Background6, SystemColors.Control);
        }

        #endregion

        #region debugging parameters

        /// <summary>
        /// Used in testing - meaning varies run-to-run.
        /// </summary>
        public bool Test
        {
            // The debugging switches sit in bits 16 and up, away from the style and behaviour bits
            // 0 to 6.
            get { return BitField.getbit(field1, 16); }
            set { BitField.setbit(ref field1, 16, value); }
        }

        public bool ShowItemRectangles
        {
            get { return BitField.getbit(field1, 17); }
            set { BitField.setbit(ref field1, 17, value); }
        }

        public bool ShowUnicodeWS
        {
            get { return BitField.getbit(field1, 18); }
            set { BitField.setbit(ref field1, 18, value); }
        }

        public bool ShowWordBreaks
        {
            get { return BitField.getbit(field1, 19); }
            set { BitField.setbit(ref field1, 19, value); }
        }

        public bool ShowOriginalItemStarts
        {
            get { return BitField.getbit(field1, 20); }
            set { BitField.setbit(ref field1, 20, value); }
        }

        public bool ShowRTLItems
        {
            get { return BitField.getbit(field1, 21); }
            set { BitField.setbit(ref field1, 21, value); }
        }

        public bool ShowBIDILevels
        {
            get { return BitField.getbit(field1, 22); }
            set { BitField.setbit(ref field1, 22, value); }
        }

        public bool ShowCharStops
        {
            get { return BitField.getbit(field1, 23); }
            set { BitField.setbit(ref field1, 23, value); }
        }

        public bool ShowWordStops
        {
            get { return BitField.getbit(field1, 24); }
            set { BitField.setbit(ref field1, 24, value); }
        }

        public bool ShowCJKBreak
        {
            get { return BitField.getbit(field1, 25); }
            set { BitField.setbit(ref field1, 25, value); }
        }

        #endregion

        #region operation of tags

        /// <summary>
        /// This value is handed to the TagText handler each time a tag caption is built.
        /// </summary>
        InlineTagShowState _tagState;
        public InlineTagShowState TagState
        {
            get { return _tagState; }
            set { _tagState = value; }
        }

        /// <summary>
        /// The caption handler may be left null, in which case GetTagText returns "?" for every
        /// tag.
        /// </summary>
        internal TagTextHandler TagText;
        public string GetTagText(InlineTag tag, out bool special)
        {
            // Set first so the out parameter is assigned on the early return when no handler is
            // present.
            special = false;
            if (TagText == null) return "?";
            string r = TagText(tag, TagState, out special);
            // Captions over 100 characters are cut to their first 100 characters plus "...", so a
            // 150-character caption becomes 103 characters long.
            if (r.Length > 100) r = r.Substring(0, 100) + "...";
            return r;
        }

        #endregion
    }
}
