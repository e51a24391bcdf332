/*
 * Holds one shaped run of editor text and drives it through a fixed sequence of steps. The
 * constructor copies this run's slice out of document-wide attribute arrays. ShapeAndPlaceItem
 * turns the characters into glyphs, cluster indexes, widths and an ABC extent through Uniscribe on
 * a memory DC. BreakLongLines cuts the glyphs into LineParts, and SetXY places those parts on
 * screen. Every later query and paint step reads the shared state: _clusterList maps chars to
 * glyphs, _widthList gives glyph advances, and _parts gives each wrapped line's glyph range,
 * unbroken-run x range and screen rectangle. Truncation is a separate pass: ClearTrunc runs before
 * SetTrunc, and TruncPos and both painters honour the width SetTrunc stores.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Text;
using Bridarix.EditBox;

namespace Uniscribe
{
    /// <summary>
    /// Run type for item coordinates
    /// </summary>
    public class Item: ICloneable
    {
        /// <summary>
        /// Shared counter behind _ID; each constructed Item, clones included, takes its current
        /// value and advances it.
        /// </summary>
        static int _nextID = 0;

        // default initial size of Char, Glyph and Width arrays in Items
        private const int _dfltCharCount = 12;
        /// <summary>
        /// Starting length of the four per-glyph arrays. ShapeAndPlaceItem replaces them when its
        /// glyph estimate exceeds their length, and grows that estimate by this step after an
        /// out-of-memory result from ScriptShape.
        /// </summary>
        private const int _dfltGlyphCount = 16;

        // horiz offset to leave before RTL text (needed because RTL box-highlight may be inflated
        // out of and overlap the editor and/or scroll-column header)
        private static int _RTLLeftOffset = 2;

        // special WS visualization chars: original char, shown replacement, hidden replacement
        private const string _convertWhitespace =
            " · " +             // convert space to middle dot
            "\t→ " +            // convert tab to right arrow
            "\r¶ " +            // convert carriage return to paragraph mark
            "\u00A0°\u00A0" +   // convert nonbreaking space to degree sign
            "‑÷-" +             // convert hyphen variant to division sign / hyphen-minus
            "\u3000ㆍ\u3000" +  // convert ideographic space to Korean middle dot
            "\u2029  " +        // convert paragraph separator to WS
            "\u200E  " +        // convert left-to-right mark to WS
            "\u200F  ";         // convert right-to-left mark to WS

        // IME composition attribute values
        private const int IME_CONVERT = 1;
        /// <summary>
        /// IMEAttr values read by BG, FG and DrawIMEUnderlines. Only IME_FIXEDCONVERTED changes the
        /// colours, while any nonzero value gets an underline in DrawIMEUnderlines.
        /// </summary>
        private const int IME_TARGET_CONVERTED = 2;
        private const int IME_TARGET_NOTCONVERTED = 3;
        private const int IME_INPUT = 4;
        private const int IME_INPUT_ERROR = 5;
        private const int IME_FIXEDCONVERTED = 6;

        // ScriptShape result when the script is not supported by the font
        private const int USP_E_SCRIPT_NOT_IN_FONT = unchecked((int)0x80040200);

        /// <summary>
        /// Set by the first dispose call, so later calls, including the one from the finalizer,
        /// return at once.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Assigned only by the two constructors; Clone goes through the private constructor, so a
        /// clone gets a fresh ID.
        /// </summary>
        internal int _ID;
        /// <summary>
        /// _pos is the document position of the first char, and _len is fixed to the length of the
        /// constructor's text.
        /// </summary>
        protected int _pos;
        protected int _len;
        protected int _line;
        /// <summary>
        /// One LinePart per displayed line of this item, rebuilt by BreakLongLines. Most geometry
        /// members index it without checking, so they need at least one part; CPToXY and
        /// BreakLongLines throw when it is empty.
        /// </summary>
        internal List<LinePart> _parts;
        /// <summary>
        /// _totalWidth is A+B+C of the placement ABC, the advance of the unbroken run. _totalHeight
        /// is lineHeight times the part count after BreakLongLines.
        /// </summary>
        private int _totalWidth;
        private int _totalHeight;
        protected uint _fontKey;
        protected InlineObject _tag;
        /// <summary>
        /// Packs boolean flags: bit 22 is IsTag and bit 23 is EOL.
        /// </summary>
        private uint _field1;
        /// <summary>
        /// Makes shaping a one-time step for text items; it stays false for tags, so their image
        /// and width are redone on every ShapeAndPlaceItem call.
        /// </summary>
        private bool _shaped;
        /// <summary>
        /// Passed by ref to every Uniscribe call and can change there; ShapeAndPlaceItem also sets
        /// eScript to 0 when the font lacks the script.
        /// </summary>
        internal ScriptAnalysis _analysis;
        private ABC _abc;
        /// <summary>
        /// _glyphCount is the number of glyphs ScriptShape produced, which can be below the
        /// per-glyph arrays' length. _clusterList holds, for each char, the index of the first
        /// glyph of its cluster.
        /// </summary>
        private uint _glyphCount;
        private ushort[] _clusterList;
        /// <summary>
        /// Per-char copies of this run's logical and display attributes; SetSel, SetHL, ReplaceWS
        /// and Curly1 write only these copies.
        /// </summary>
        private ScriptLogAttr[] _logAttrList;
        private string _text;
        private Attr[] _attrList;
        /// <summary>
        /// Per-glyph arrays filled by ScriptShape and ScriptPlace, always replaced together so
        /// their lengths stay equal. For RTL runs the glyphs are in visual order, so indexes fall
        /// as characters advance.
        /// </summary>
        private ushort[] _glyphList;
        private int[] _widthList;
        private ScriptVisAttr[] _svaList;
        private GOffset[] _offsetList;
        private bool _invisible;
        /// <summary>
        /// The value is cumulative across parts: SetTrunc adds the widths of earlier parts, and
        /// _PaintRectBG and PaintItemForeground measure against this running total.
        /// </summary>
        private int _totalTruncWidth = -1;

        /// <summary>
        /// Used only by Clone; it assigns a new ID and leaves every other field for Clone to fill.
        /// </summary>
        private Item()
        {
            _ID = _nextID++;
        }

        // constructor: inits all arrays to default size
        public Item(
            int pos,                        // position in text
            string text,                    // text to process
            ScriptAnalysis analysis,        // analysis result
            Uniscribe.Attr[] attrList,      // list of attr structs
            ScriptLogAttr[] logAttrList,    // list of logical attrs
            InlineObject[] tags             // array of inline objects (tags etc)
            )
        {
            // assign new ID
            _ID = _nextID++;

            // prepare LinePart array
            _parts = new List<LinePart>();

            // assign string
            _text   = text;
            // pos indexes the document-wide attrList and logAttrList, while text holds only this
            // run, so both arrays must reach pos + text.Length. text must not be empty, since
            // text[0] is read below.
            _pos    = pos;
            _len    = text.Length;

            // Only the first char's font key is kept, and ShapeAndPlaceItem shapes the whole run
            // with that one font.
            _fontKey    = attrList[pos].fontKey;
            _analysis   = analysis;

            // Cleared before the search. It becomes true only for a lone U+FFFC char whose
            // position matches an inline object's Pos, and only the first matching object is kept;
            // with no match the item stays plain text.
            IsTag = false;

            // if this is a inline object, find if its tag or image and assign tag if so
            if (text[0] == '\uFFFC' && _len == 1) {
                foreach (InlineObject tag in tags) {
                    if (tag.Pos == pos) {
                        _tag    = tag;
                        IsTag   = true;
                        break;
                    }
                }
            }

            // Sized once per char and filled by ScriptShape; unlike the glyph arrays it never
            // needs to grow.
            _clusterList    = new ushort[_len];

            _logAttrList    = new ScriptLogAttr[_len];
            // Copies just this run's slice, so later per-char edits stay local to the item.
            Array.Copy(logAttrList, pos, _logAttrList, 0, _len);

            _attrList       = new Uniscribe.Attr[_len];
            Array.Copy(attrList, pos, _attrList, 0, _len);

            _glyphList      = new ushort[_dfltGlyphCount];
            _widthList      = new int[_dfltGlyphCount];
            _svaList        = new ScriptVisAttr[_dfltGlyphCount];
            _offsetList     = new GOffset[_dfltGlyphCount];

            // clear ABC
            _abc            = new ABC();
        }

        // dispose

        ~Item()
        {
            // The finalizer only marks the item disposed; the inline object is disposed only on
            // the explicit Dispose path.
            dispose(false);
        }

        public void Dispose()
        {
            dispose(true);
        }

        /// <summary>
        /// Repeated calls do nothing once _disposed is set. The disposing branch releases the tag
        /// and suppresses finalization.
        /// </summary>
        protected virtual void dispose(bool disposing)
        {
            if (_disposed) {
                return;
            }

            if (disposing) {
                // local cleanup here
                if (_tag != null) {
                    _tag.Dispose();
                }
                // suppress finalization here, because all stuff is local
                GC.SuppressFinalize(this);
            }

            _disposed = true;
        }

        // clone

        public object Clone()
        {
            // Builds a separate copy: every array is copied element by element, the inline object
            // is cloned, and the part list is a new list filled with the old list's entries.
            Item    newItem = new Item();

            newItem._pos    = _pos;
            newItem._len    = _len;


            newItem._parts  = new List<LinePart>();
            newItem._parts.InsertRange(0, _parts);
            
            newItem._totalWidth     = _totalWidth;
            newItem._totalHeight    = _totalHeight;
            newItem._totalTruncWidth = _totalTruncWidth;
            
            newItem._fontKey    = _fontKey;

            if (_tag != null)
                newItem._tag    = _tag.Clone() as InlineObject;

            newItem._field1     = _field1;

            newItem._analysis   = _analysis;
            newItem._abc        = _abc;

            newItem._glyphCount = _glyphCount;

            newItem._clusterList = new ushort[_clusterList.Length];
            Array.Copy(_clusterList, newItem._clusterList, _clusterList.Length);

            newItem._logAttrList = new ScriptLogAttr[_logAttrList.Length];
            Array.Copy(_logAttrList, newItem._logAttrList, _logAttrList.Length);

            newItem._text = _text.Clone() as string;

            newItem._attrList = new Attr[_attrList.Length];
            Array.Copy(_attrList, newItem._attrList, _attrList.Length);

            newItem._glyphList = new ushort[_glyphList.Length];
            Array.Copy(_glyphList, newItem._glyphList, _glyphList.Length);

            newItem._widthList = new int[_widthList.Length];
            Array.Copy(_widthList, newItem._widthList, _widthList.Length);

            newItem._svaList = new ScriptVisAttr[_svaList.Length];
            Array.Copy(_svaList, newItem._svaList, _svaList.Length);

            newItem._offsetList = new GOffset[_offsetList.Length];
            Array.Copy(_offsetList, newItem._offsetList, _offsetList.Length);

            return newItem;
        }

        // public property accessors

        // tag flags
        public bool IsTag {
            // Set by the constructor for inline objects. It selects the image path in
            // ShapeAndPlaceItem, BreakLongLines and PaintItemForeground.
            get { return BitField.getbit(_field1, 22); }
            set { BitField.setbit(ref _field1, 22, value); }
        }
        // EOL flags
        public bool EOL {
            // When set, SnapXYToCP accepts points past the last part's trailing edge, and
            // ShowItemRectangles frames the parts in red.
            get { return BitField.getbit(_field1, 23); }
            set { BitField.setbit(ref _field1, 23, value); }
        }

        // Pos

        public int Pos {
            get { return _pos; }
            set { _pos = value; }
        }
        
        // Len

        public int Len {
            get { return _len; }
        }

        // Line

        public int Line {
            get { return _line; }
            set { _line = value; }
        }

        // total width = advance width;
        // increase may be caused by trailing space or italic glyph

        public int TotalWidth {
            get { return _totalWidth; }
        }

        // total line height;

        public int TotalHeight {
            get { return _totalHeight; }
        }

        // trunc

        public bool Truncated {
            // -1, set by ClearTrunc, means not truncated; otherwise SetTrunc stored the width kept,
            // which may be 0.
            get { return _totalTruncWidth >= 0; }
        }

        /// <summary>
        /// Returns where the truncation mark starts, snapped to a glyph boundary inside the part
        /// that holds the cut. The cut is located through _PartXY, measured from the run's start
        /// for LTR text and from its end (_totalWidth - _totalTruncWidth) for RTL text. RTL text
        /// loses its logical end, which lies on the visual left.
        /// </summary>
        public Point TruncPos(int markWidth, bool gRTL)
        {
            // assumption: ClearTrunc() has been called prior to this method and
            // then also SetTrunc() is called to pass __available__ truncation width

            Point p = new Point();

            bool lineEnd1 = false;

            int i1;

            if (RTL && gRTL) {
                p = _PartXY(_parts[0].X + _totalWidth - _totalTruncWidth, gRTL, ref lineEnd1, out i1);

                // pos of end of target part
                int xEndOfPart = _parts[i1].X;

                uint endG = _parts[i1]._gstart;
                // RTL text in an RTL grid walks glyphs rightward from the part start until it
                // reaches the cut, then shifts the mark left by markWidth. Example: part X 100,
                // widths 8,8,8 and a cut at 110 give 116, so the mark spans 116 - markWidth to
                // 116.
                for (; endG < _parts[i1]._gend && xEndOfPart < p.X; endG++) {
                    xEndOfPart += _widthList[endG];
                }

                p.X = xEndOfPart - markWidth;
            }
            else if (RTL) {
                p = _PartXY(_parts[0].X + _totalWidth - _totalTruncWidth, gRTL, ref lineEnd1, out i1);

                // pos of right end of target part
                int xRightOfPart = _parts[i1].X + _parts[i1].Width;

                // RTL text in an LTR grid walks glyphs leftward from the part's right end. It
                // stops at the first boundary not beyond p.X plus the part's width, and the mark
                // starts at that boundary.
                for (int endG = (int)_parts[i1]._gend - 1; endG >= _parts[i1]._gstart && xRightOfPart > p.X + _parts[i1].Width; endG--) {
                    xRightOfPart -= _widthList[endG];
                }
                p.X = xRightOfPart;
            }
            else if (gRTL) {
                p = _PartXY(_parts[0].X + _totalTruncWidth, gRTL, ref lineEnd1, out i1);

                // pos of left end of target part
                int xStartOfPart = _parts[i1].X;

                // LTR text in an RTL grid walks rightward from the part start until passing p.X
                // minus the part width, then places the mark markWidth to the left of that
                // boundary.
                for (int endG = (int)_parts[i1]._gstart; endG < (int)_parts[i1]._gend && xStartOfPart < p.X - _parts[i1].Width; endG++) {
                    xStartOfPart += _widthList[endG];
                }

                p.X = xStartOfPart - markWidth;
            }
            else {
                p = _PartXY(_parts[0].X + _totalTruncWidth, gRTL, ref lineEnd1, out i1);

                // pos of right end of target part
                int xRightOfPart = _parts[i1].X + _parts[i1].Width;

                // Walks back over whole glyphs until the edge is at or left of the cut, so the
                // mark never overlaps a partly kept glyph. Example: part X 0, widths 10,10,10, cut
                // at 15: 30 becomes 20, then 10, so the mark starts at 10.
                for (int endG = (int)_parts[i1]._gend - 1; endG >= _parts[i1]._gstart && xRightOfPart > p.X; endG--) {
                    xRightOfPart -= _widthList[endG];
                }
                p.X = xRightOfPart;
            }

            return p;
        }
        // ClearTrunc
        public void ClearTrunc()
        {
            // Restores the untruncated state. SetTrunc relies on this having run, and Truncated,
            // TruncPos and both painters read the value.
            _totalTruncWidth = -1;
        }

        /// <summary>
        /// For a wrapped item the budget is the widths of the parts before part plus
        /// spaceAvailable, so it is measured from the item's start. Example: parts 100, 100 and 40
        /// wide, part 1 and 30 available give 130, under the total 240, so the item is truncated.
        /// When the budget reaches _totalWidth the state goes back to -1 and the method returns
        /// false.
        /// </summary>
        public bool SetTrunc(int part, int spaceAvailable, bool gRTL)
        {
            // assumption: ClearTrunc() has called on all lines prior to this call

            // part is the part which contains the text to be truncated
            // spaceAvailable = width in pixels to truncate this text to
            // gRTL == true if whole grid RTL

            if (!Multiline) {
                _totalTruncWidth = spaceAvailable;
            }
            else {
                // add preceding parts & this item's carried to spaceAvailable
                _totalTruncWidth = 0;

                for (int ii = 0; ii < part && ii < _parts.Count; ii++) {
                    _totalTruncWidth += _parts[ii].Width;
                }

                _totalTruncWidth += spaceAvailable;
            }

            // would entire thing fit? then ignore truncate for now
            if (_totalTruncWidth >= _totalWidth) {
                _totalTruncWidth = -1;
                return false;
            }

            // accumulated width of this part
            int truncPartW = _parts[part].Width;
            int snappedStartX = 0; // x-ofst from target part start to truncaded items new clip pos
            
            // The kept area moves away from the part origin only when text and grid directions
            // differ. Here whole glyphs are dropped from the visual left until the rest fits, and
            // the offset is kept width minus full width, zero or below. Example: widths 10,10,10
            // with 15 available keep 10, giving -20.
            if (RTL && !gRTL) {
                // text is RTL, but grid is LTR

                // subtract glyph widths from left
                uint endG = _parts[part]._gstart;

                while (truncPartW > spaceAvailable && endG < _parts[part]._gend) {
                    truncPartW -= _widthList[endG++];
                }

                snappedStartX = truncPartW - _parts[part].Width;
            }
            else if (!RTL && gRTL) {
                // grid is RTL, but text is LTR

                // subtract glyph widths from right
                for (int endG = (int)_parts[part]._gend - 1; truncPartW > spaceAvailable && endG >= _parts[part]._gstart; ) {
                    // LTR text in an RTL grid drops glyphs from the visual right instead, so the
                    // offset is the dropped width, zero or above; the same 10,10,10 with 15
                    // available gives 20.
                    truncPartW -= _widthList[endG--];
                }
                snappedStartX = _parts[part].Width - truncPartW;
            }
            // otherwise snappedStartX = 0;

            LinePart lp = _parts[part];
            // The offset replaces the part's X. SetXY adds to X rather than setting it, so a later
            // SetXY call keeps this offset.
            lp.X = snappedStartX;
            _parts[part] = lp;

            return true;
        }
        // y
        public int Top {
            // Top and Bottom need at least one part. Bottom uses the last part, so a wrapped item
            // spans from its first line's top to its last line's bottom.
            get { return _parts[0].Y; }
        }
        // h

        public int Bottom {
            get { return _parts[_parts.Count - 1].Y + _parts[_parts.Count - 1].Height; }
        }

        internal bool Invisible {
            get { return _invisible; }
            set { _invisible = value; }
        }
        /// <summary>
        /// True only after BreakLongLines split the run. Single-part items take the simpler path in
        /// HomePos, EndPos, _PartIX, SetTrunc and SetXY.
        /// </summary>
        public bool Multiline {
            get { return _parts.Count > 1; }
        }

        /// <summary>
        /// For a wrapped item this sums the heights of all parts but the last, which shares its
        /// line with what follows. Three 20-pixel parts give 40, while a single part returns its
        /// own height.
        /// </summary>
        public int NextLineOffset {
            get {
                if (_parts.Count == 1) {
                    return _parts[0].Height;
                }

                int nlOffset = 0;

                for (int partIX = 0; partIX < _parts.Count - 1; partIX++) {
                    nlOffset += _parts[partIX].Height;
                }

                return nlOffset;
            }
        }

        /// <summary>
        /// Width and height of the last part of a wrapped item, the portion that continues on the
        /// line after the break; both are 0 for a single part.
        /// </summary>
        public int Carried {
            get {
                if (_parts.Count <= 1) {
                    return 0;
                }
                return _parts[_parts.Count - 1].Width;
            }
        }

        public int CarriedHeight {
            get {
                if (_parts.Count <= 1) {
                    return 0;
                }
                return _parts[_parts.Count - 1].Height;
            }
        }

        // font Key of this item

        public uint fontKey {
            get { return _fontKey; }
        }

        // item tag

        public InlineObject ItemTag {
            get { return _tag; }
        }

        // text

        public string Text {
            get { return _text; }
        }

        // attr list

        public Attr[] AttrList()
        {
            return _attrList;
        }
        /// <summary>
        /// charIX is item-relative (0 to Len-1), not a document position.
        /// </summary>
        public Attr Attr(int charIX)
        {
            return _attrList[charIX];
        }
        // curly

        public bool CurlyDirty {
            // Every char is compared with the first, so a one-char item is never dirty.
            get {
                // check whether any char's curly flag differs from the first char

                for (int ii = 1; ii < AttrList().Length; ii++) {

                    Attr attr = Attr(ii);

                    if (attr.curly1 != Attr(0).curly1) {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool Curly1 // gets first char value; setter applies it to all chars
        {
            get { return Attr(0).curly1; }
            set {
                for (int ii = 0; ii < Len; ii++) {
                    _attrList[ii].curly1 = value;
                }
            }
        }

        // BG
        public Color BG(int charIX, EditBoxOptions options)
        {
            // Takes the first match in a fixed order: selection, auto-pick, highlight layers 0 to
            // 12, the grhl blend, then IME fixed-converted, else the options' background.
            // Auto-pick and layer 3 share the Highlight3 colour. Blend8 clamps the grhl strength,
            // so values above 7 give pure HighlightGR.
            Attr attr = Attr(charIX);

            if (attr.sel) {
                return options.GetColor(EditBoxColors.SelBackground);
            }
            if (attr.autoPickActive) {
                return options.GetColor(EditBoxColors.Highlight3);
            }
            if (attr.getHL(0)) {
                return options.GetColor(EditBoxColors.Highlight0);
            }
            if (attr.getHL(1)) {
                return options.GetColor(EditBoxColors.Highlight1);
            }
            if (attr.getHL(2)) {
                return options.GetColor(EditBoxColors.Highlight2);
            }
            if (attr.getHL(3)) {
                return options.GetColor(EditBoxColors.Highlight3);
            }
            if (attr.getHL(4)) {
                return options.GetColor(EditBoxColors.Highlight4);
            }
            if (attr.getHL(5)) {
                return options.GetColor(EditBoxColors.Highlight5);
            }
            if (attr.getHL(6)) {
                return options.GetColor(EditBoxColors.Highlight6);
            }
            if (attr.getHL(7)) {
                return options.GetColor(EditBoxColors.Highlight7);
            }
            if (attr.getHL(8)) {
                return options.GetColor(EditBoxColors.Highlight8);
            }
            if (attr.getHL(9)) {
                return options.GetColor(EditBoxColors.Highlight9);
            }
            if (attr.getHL(10)) {
                return options.GetColor(EditBoxColors.Highlight10);
            }
            if (attr.getHL(11)) {
                return options.GetColor(EditBoxColors.Highlight11);
            }
            if (attr.getHL(12)) {
                return options.GetColor(EditBoxColors.Highlight12);
            }
            if (attr.grhl > 0) {
                return Blend8(
                    options.GetColor(EditBoxColors.HighlightGR), 
                    options.GetColor(options.BGColor), 
                    attr.grhl
                    );
            }
            if (attr.IMEAttr != 0) {
                switch (attr.IMEAttr) {
                case IME_CONVERT:
                case IME_TARGET_CONVERTED:
                case IME_TARGET_NOTCONVERTED:
                case IME_INPUT:
                case IME_INPUT_ERROR:
                    // we understand these attributes, but leave base color alone
                    // (we do, however, draw fancy underline below)
                    break;
                case IME_FIXEDCONVERTED:
                    // make chars fixedconverted super-highlighted 
                    return options.GetColor(EditBoxColors.SelBackground);
                default:
                    // do not recognize this attribute
                    break;
                }
            }

            return options.GetColor(options.BGColor);
        }
        // FG
        public Color FG(int charIX, EditBoxOptions options)
        {
            Attr attr = Attr(charIX);

            // The order differs from BG: temporary text wins even over selection, and the
            // insertion and deletion colours come before the selected-text colour.
            if (attr.temporary) {
                return Color.LightSlateGray;
            }
            if (attr.inserted) {
                return options.GetColor(EditBoxColors.InsertionText);
            }
            if (attr.deleted) {
                return options.GetColor(EditBoxColors.DeletionText);
            }
            if (attr.sel) {
                return options.GetColor(EditBoxColors.SelText);
            }
            if (attr.IMEAttr != 0) {
                switch (attr.IMEAttr) {
                case IME_CONVERT:
                case IME_TARGET_CONVERTED:
                case IME_TARGET_NOTCONVERTED:
                case IME_INPUT:
                case IME_INPUT_ERROR:
                    // we understand these attributes, but leave base color alone
                    // (we do, however, draw fancy underline below)
                    break;
                case IME_FIXEDCONVERTED:
                    return options.GetColor(EditBoxColors.SelText);
                default:
                    // do not recognize this attribute
                    break;
                }
            }
            return options.GetColor(EditBoxColors.Text);
        }
        // SetSel
        public void SetSel(int s, int e)
        {
            // Compares absolute document positions over a half-open range: with _pos 10 and a
            // selection from 12 to 14, chars 2 and 3 are selected. Every char is rewritten, so
            // chars outside the range lose any earlier selection.
            for (int ii = 0; ii < _len; ii++) {
                _attrList[ii].sel = _pos + ii >= s && _pos + ii < e;
            }
        }
        // SetHL
        public void SetHL(int hlIX, int s, int e)
        {
            // Keeps two kinds of highlight in one layer: permanent ones (HLTemp false) survive any
            // call, while range-driven ones are marked temporary and vanish once a later range
            // stops covering them.
            for (int ii = 0; ii < _len; ii++) {

                bool wasHL = _attrList[ii].getHL(hlIX);
                bool wasHLTemp = _attrList[ii].HLTemp;

                // An in-range char that was not lit becomes lit and temporary, and an in-range
                // temporary one stays temporary. A permanent highlight stays lit and permanent, in
                // range or not. A temporary one out of range is cleared. Both flags are read
                // before either write, so the HLTemp line sees the old state.
                _attrList[ii].setHL(
                    hlIX,
                    (_pos + ii >= s && _pos + ii < e) || (wasHL && !wasHLTemp)
                    );

                _attrList[ii].HLTemp = (_pos + ii >= s && _pos + ii < e) && (wasHL ? wasHLTemp : true);
            }
        }


        /// <summary>
        /// Sets or clears the layer for all chars without touching HLTemp, so the next range call
        /// still treats a char as temporary if its HLTemp was true.
        /// </summary>
        public void SetHL(int hlIX, bool value)
        {
            for (int ii = 0; ii < _len; ii++) {
                _attrList[ii].setHL(hlIX, value);
            }
        }

        /// <summary>
        /// _convertWhitespace is read as triples, so Length / 3 is the number of rules and index
        /// kk*3 is the char to match. Matching chars are flagged replaceable whether show is true
        /// or false. _text is left unchanged and the converted copy is returned.
        /// </summary>
        public string ReplaceWS(bool show)
        {
            StringBuilder m = new StringBuilder(_text);

            for (int charPos = 0; charPos < _len; charPos++) {
                for (int kk = 0; kk < _convertWhitespace.Length / 3; kk++) {
                    if (m[charPos] == _convertWhitespace[kk * 3 + 0]) {
                        _attrList[charPos].replaceable = true;
                        m[charPos] = _convertWhitespace[kk * 3 + (show ? 1 : 2)];
                    }
                }
            }

            return (m.ToString());
        }

        // logical attrs

        public bool CharStop(int charIX)
        {
            return _logAttrList[charIX].fCharStop;
        }

        /// <summary>
        /// Also reports a stop right after a no-break space (code 160); charIX 0 never gets this
        /// extra stop.
        /// </summary>
        public bool WordStop(int charIX)
        {
            return _logAttrList[charIX].fWordStop || (charIX > 0 && Text[charIX - 1] == 160);
        }

        public bool Whitespace(int charIX)
        {
            return _logAttrList[charIX].fWhiteSpace;
        }

        /// <summary>
        /// Direction of this item's own text from its Uniscribe analysis. The gRTL parameters
        /// elsewhere give the grid's direction, and the two can differ.
        /// </summary>
        public bool RTL {
            get { return _analysis.fRTL; }
        }

        // LastCaretPos = position of caret after last char
        public Point LastCaretPos(bool gRTL)
        {
            // Uses only the last part: RTL text ends at that part's left edge and LTR text at its
            // right edge.
            LinePart lp = _parts[_parts.Count - 1];
            return new Point(RTL ? lp.X : lp.X + lp.Width, lp.Y);
        }

        // HomePos
        public int HomePos(int charIX, bool lineEnd)
        {
            // Returns a document position. A single-part item or charIX 0 goes to the item start;
            // otherwise the method scans back while the previous char lies in the same part.
            if (!Multiline) {
                return Pos;
            }

            if (charIX == 0) {
                return Pos;
            }

            // If charIX is the first char of a wrapped line and lineEnd is false, the caret is
            // already at that line's start and is returned as is. With lineEnd the caret is drawn
            // at the previous line's end, so the search moves to the previous part.
            int partIX = _PartIX(charIX);

            // this char is the first char on the line
            if (partIX != _PartIX(charIX - 1)) {
                // we have to go to the previous line end now, not start
                if (!lineEnd) {
                    return Pos + charIX;
                }

                charIX--;
                partIX--;
            }

            for (; charIX > 0 && _PartIX(charIX - 1) == partIX; charIX--) ;
            return Pos + charIX;
        }
        //EndPos
        public int EndPos(int charIX, bool lineEnd)
        {
            // Returns the document position just after the last char of charIX's part, or Pos +
            // Len for a single part. When charIX starts a wrapped line and lineEnd is set, the
            // caret is already at the previous line's end, which is charIX itself.
            if (!Multiline) {
                return Pos + Len;
            }

            int partIX = _PartIX(charIX);

            // this char is the first char on the line
            if (charIX > 0 && partIX != _PartIX(charIX - 1)) {
                // we have to go to the previous line end now, not start
                if (lineEnd) {
                    return Pos + charIX;
                }

                charIX++;
            }

            for (; charIX < Len && _PartIX(charIX) == partIX; charIX++) ;
            return Pos + charIX;
        }
        // _PartIX
        private int _PartIX(int pos)
        {
            // Maps an item-relative char to a part by taking its cluster's first glyph from
            // _clusterList and finding the part whose half-open glyph range holds it. Single-part
            // items and unmatched glyphs give 0. It needs shaping to have filled _clusterList.
            if (!Multiline) {
                return 0;
            }

            ushort clst = _clusterList[pos];

            for (int ixPart = 0; ixPart < _parts.Count; ixPart++) {
                if (clst >= _parts[ixPart]._gstart && clst < _parts[ixPart]._gend) {
                    return ixPart;
                }
            }
            return 0;
        }
        // _PartXY
        private Point _PartXY(int x, bool gRTL, ref bool lineEnd, out int partIX)
        {
            // Turns an x in item coordinates into a screen point and the index of the part holding
            // it. Subtracting parts[0].X gives the position along the unbroken run; each part
            // covers _xstart to _xend of that run, and the offset within the range is added to the
            // part's screen X.
            Point p = new Point();

            int visX = x - _parts[0].X;

            // For RTL text that is not at a line end, the position moves one pixel lower, so a
            // point on a boundary falls into the range that ends there rather than the one that
            // starts there.
            if (RTL && !lineEnd && visX > 0) {
                visX--;
            }

            // for some cases of embedded RTL
            if (visX < 0) {
                visX = 0;
            }

            int visStart, visEnd;

            for (int ixPart = 0; ixPart < _parts.Count; ixPart++) {
                visStart = _parts[ixPart]._xstart;
                visEnd = _parts[ixPart]._xend;

                // A part is skipped when visX is before its start or at or past its end. RTL line
                // ends get one extra pixel of end, and a zero-width part that still owns glyphs
                // accepts visX equal to its start.
                if (visX < visStart) {
                    continue;
                }
                if (!(visX < visEnd + (RTL && lineEnd ? 1 : 0))
                && !(visX == visStart && visX == visEnd && _parts[ixPart]._gend - _parts[ixPart]._gstart != 0)) {
                    continue;
                }

                if (!RTL) {
                    // A position strictly inside a part, or anywhere in the first part, maps
                    // directly, and lineEnd is cleared off the boundary. At the start of a later
                    // part, a wrap point shared by two lines, lineEnd picks the previous part's
                    // end or this part's start.
                    if (visX != visStart || ixPart == 0) {
                        if (visX != visStart) {
                            lineEnd = false;
                        }
                        p.X = visX - visStart + _parts[ixPart].X;
                        p.Y = _parts[ixPart].Y;
                        partIX = ixPart;
                    }
                    else {
                        // beginning of line
                        if (lineEnd) {
                            // cursor at the end of initial RTL part
                            p.X = _parts[ixPart - 1].X + _parts[ixPart - 1].Width;
                            p.Y = _parts[ixPart - 1].Y;
                            partIX = ixPart - 1;
                        }
                        else {
                            // cursor at the beginning of the line (before 1st LTR char)
                            p.X = _parts[ixPart].X;
                            p.Y = _parts[ixPart].Y;
                            partIX = ixPart;
                        }
                    }
                }
                else {// RTL

                    // RTL mirrors this on the end boundary and the following part, since
                    // BreakLongLines builds RTL parts from the high end of the run downward.
                    if (visX != visEnd || ixPart == _parts.Count - 1) {
                        if (visX != visEnd) {
                            lineEnd = false;
                        }
                        p.X = visX - visStart + _parts[ixPart].X;
                        p.Y = _parts[ixPart].Y;
                        partIX = ixPart;
                    }
                    else {
                        // end of line
                        if (lineEnd) {
                            // cursor at the beginning of final LTC part
                            p.X = _parts[ixPart + 1].X;
                            p.Y = _parts[ixPart + 1].Y;
                            partIX = ixPart + 1;
                        }
                        else {
                            // cursor at the end of the line
                            p.X = _parts[ixPart].X + _parts[ixPart].Width;
                            p.Y = _parts[ixPart].Y;
                            partIX = ixPart;
                        }
                    }
                }
                return p;
            }
            // When no part matches, partIX is 0, the point is (0, 0) and lineEnd keeps its input
            // value.
            partIX = 0;
            return p;
        }

        // CPToXY
        public void CPToXY(int offset, bool gRTL, ref bool lineEnd, out int x, out int y)
        {
            int charX;

            // ScriptCPtoX gives the leading-edge x of the item-relative char along the unbroken
            // run; adding parts[0].X puts it in the coordinates _PartXY expects. lineEnd is both
            // input and output, because _PartXY may clear it.
            UniScribe.ScriptCPtoX(offset - _pos, 0, _len, _glyphCount, _clusterList, _svaList, _widthList, ref _analysis, out charX);

            if (_parts.Count == 0) {
                throw new ArgumentException("1 _parts is empty");
            }

            int partIX;

            Point p = _PartXY(charX + _parts[0].X, gRTL, ref lineEnd, out partIX);
            x = p.X;
            y = p.Y;
        }


        // SnapXYToCP
        public int SnapXYToCP(bool gRTL, int xpos, int ypos, out int snappedX, out int snappedY, out bool atEnd)
        {
            // Finds the first part whose row holds ypos and clamps xpos into it. ScriptXtoCP then
            // picks a caret position, and ScriptCPtoX converts it back to x, so the caret lands on
            // a cluster edge. Returns a document position (start plus trailing flag plus _pos), or
            // -1 when no row matches.
            for (int ii = 0; ii < _parts.Count; ii++) {
                Rectangle rc = new Rectangle(_parts[ii].X, _parts[ii].Y, _parts[ii].Width, _parts[ii].Height);
                if (ypos >= rc.Top && ypos < rc.Bottom) {
                    if (gRTL) {
                        // In an RTL grid, x right of a part is skipped. x at or left of the last
                        // part's left edge is rejected unless the item is EOL; otherwise x left of
                        // the part is clamped to its left edge.
                        if (xpos > rc.Right || (xpos <= rc.Left && !EOL && ii == _parts.Count - 1)) {
                            continue;
                        }

                        if (xpos < rc.Left) {
                            xpos = rc.Left;
                        }
                    }
                    else {
                        // The LTR grid mirrors this: x left of the part is skipped, x at or past
                        // the last part's right edge is rejected unless EOL, and anything beyond
                        // is clamped to the right edge.
                        if (xpos < rc.Left || (xpos >= rc.Right && !EOL && ii == _parts.Count - 1)) {
                            continue;
                        }
                        if (xpos > rc.Right) {
                            xpos = rc.Right;
                        }
                    }

                    int start, trail;
                    // The screen x becomes a position along the unbroken run by removing the
                    // part's screen left and adding its _xstart. Example: a part drawn at 50 that
                    // covers run x 200 to 300, clicked at 70, gives 220.
                    UniScribe.ScriptXtoCP(xpos - rc.Left + _parts[ii]._xstart, _len, _glyphCount, _clusterList,
                        _svaList, _widthList, ref _analysis, out start, out trail);
                    UniScribe.ScriptCPtoX(start + trail, 0, _len, _glyphCount, _clusterList, _svaList, _widthList,
                        ref _analysis, out snappedX);

                    snappedY = rc.Y;
                    // The same offset is reversed to return to screen x. atEnd reports a caret on
                    // the part's trailing edge, counted only on a wrap or at the end of the line.
                    snappedX = snappedX + (rc.Left - _parts[ii]._xstart);
                    atEnd = snappedX == (RTL ? rc.Left : rc.Right) && (ii < _parts.Count - 1 || EOL);

                    return start + trail + _pos;
                }
            }
            snappedY = 0;
            snappedX = 0;
            atEnd = false;
            return -1; // return an invalid position if we cannot determine a proper position.
        }

        /// <summary>
        /// Embedding level from the analysis; even levels are LTR and odd are RTL under the Unicode
        /// bidi rules. Test mode shades backgrounds by it.
        /// </summary>
        public byte BIDI {
            get { return (byte)_analysis.state.uBIDILevel; }
        }

        // GetGlyphClusterIndices
        public void GetGlyphClusterIndices(int clusterIdx1, int clusterIdx2, ref int glyphIdx1, ref int glyphIdx2)
        {
            // Gives the inclusive glyph range for chars from clusterIdx2 up to, but not including,
            // clusterIdx1; callers pass the end first. LTR runs from the first char's glyph to one
            // before the end char's glyph, or the last glyph when the span reaches Len. RTL
            // mirrors this. Example LTR: _clusterList {0,1,1,2} and span 1 to 3 give glyphs 1 to
            // 1.
            if (_analysis.fRTL) {
                glyphIdx1 = (clusterIdx1 < _len) ? _clusterList[clusterIdx1] + 1 : 0;
                glyphIdx2 = _clusterList[clusterIdx2];
            }
            else {
                glyphIdx1 = _clusterList[clusterIdx2];
                glyphIdx2 = (int)((clusterIdx1 < _len) ? _clusterList[clusterIdx1] - 1u : _glyphCount - 1u);
            }
        }
        // ShapeAndPlaceItem
        public bool ShapeAndPlaceItem(string itemStr, int lineHeight, UscFonts uscFonts, EditBoxOptions options, bool gRTL)
        {
            // itemStr, not _text, is what gets shaped, and it must hold _len chars. A 1x1 bitmap
            // supplies a device context, so measuring never touches the screen. The item's font is
            // selected into it, and on both the error and success paths the old font is restored
            // and the temporary HFONT deleted. Returns false only when ScriptShape fails with an
            // error other than out-of-memory or script-not-in-font.
            if (_shaped == false) {
                // Set before any work starts; tags leave it false, so their image and width are
                // rebuilt on every call.
                _shaped = !IsTag;

                // prepare for calculations in memory buffer, not on screen

                const int MAX_SIZE = 1;

                using (Bitmap membmp = new Bitmap(MAX_SIZE, MAX_SIZE))
                using (Graphics memgpx = Graphics.FromImage(membmp)) {
                    IntPtr memgpxdc = memgpx.GetHdc();
                    UniscribeFont curfont = uscFonts[_fontKey];

                    IntPtr memhfont = curfont.font.ToHfont();

                    // select mem dc / hfont
                    IntPtr prevhfont = Gdi32.SelectObject(memgpxdc, memhfont);

                    // The first glyph estimate is 1.5 glyphs per char: 10 chars give 15, which
                    // fits the default 16, while 12 chars give 18 and force new arrays of 18.
                    int prevGlCount = _len * 3 / 2; // approximation only

                    IntPtr retVal;
                    // Retries until ScriptShape returns S_OK. Out-of-memory means the glyph buffer
                    // was too small, so the estimate grows by 16 and the arrays are replaced on
                    // the next pass. Script-not-in-font sets eScript to 0 and shapes again; the
                    // estimate grows then too, but arrays are replaced only when it exceeds their
                    // length.
                    do {
                        // if need more glyph space
                        if (prevGlCount > _glyphList.Length) {
                            _glyphList  = new ushort[prevGlCount];
                            _svaList    = new ScriptVisAttr[prevGlCount];
                            _widthList  = new int[prevGlCount];
                            _offsetList = new GOffset[prevGlCount];
                        }

                        // go thru silly loop to please UniScribe documentation

                        retVal = UniScribe.ScriptShape(
                            memgpxdc,
                            ref curfont.scriptCache,

                            itemStr,
                            _len,

                            _glyphList.Length,
                            ref _analysis,
                            _glyphList,
                            _clusterList,
                            _svaList,
                            ref _glyphCount);

                        // script not supported by the font
                        if (retVal == (IntPtr)USP_E_SCRIPT_NOT_IN_FONT) {
                            _analysis.eScript = 0;
                            // continue as per documentation
                        }
                        else if (retVal != HRESULT.S_OK && retVal != HRESULT.E_OUTOFMEMORY) {
                            // Any other error unwinds the DC state in the same order as the
                            // success path before reporting failure.
                            Gdi32.SelectObject(memgpxdc, prevhfont);
                            Gdi32.DeleteObject(memhfont);
                            memgpx.ReleaseHdc(memgpxdc);

                            return false;
                        }

                        // may need more glyph space
                        prevGlCount += _dfltGlyphCount;
                    } while (retVal != HRESULT.S_OK);


                    // shaping worked, now to get widths, works kindof like offsets
                    retVal = UniScribe.ScriptPlace(
                        memgpxdc, ref curfont.scriptCache,
                        _glyphList, _glyphCount,
                        _svaList, ref _analysis,
                        _widthList, _offsetList, ref _abc);

                    // back to original state
                    Gdi32.SelectObject(memgpxdc, prevhfont);
                    // mem hfont no longer needed
                    Gdi32.DeleteObject(memhfont);
                    // The HDC is released before memgpx is used again as a Graphics, since GDI+
                    // refuses drawing while the handle is held and CreateImage below draws through
                    // it.
                    memgpx.ReleaseHdc(memgpxdc);

                    // if this item is a tag, assign tag size
                    if (IsTag) {

                        // initial char width: enough to fit tag/image
                        _widthList[0] = ItemTag.CreateImage(
                            memgpx,
                            uscFonts[Uniscribe.Attr.Default.fontKey].font.Name,
                            lineHeight,
                            gRTL, options);

                        // Tags ignore font metrics: the image width from CreateImage becomes the
                        // single glyph's width and the whole ABC B, so _totalWidth equals it.
                        _abc.AbcA = 0;
                        _abc.AbcB = (uint)_widthList[0];
                        _abc.AbcC = 0;
                    }
                    else if (Text[0] == '\u200e' || Text[0] == '\u200f') {
                        // hide or draw? (reflect the showRTL option directly
                        // so that the redraw of the char will be done automatically)
                        if (options.ShowNonPrintable) {
                            // initial char width: thin mark
                            _widthList[0] = Math.Max(1, lineHeight / 6);
                            // The mark's width is a sixth of the line height, at least 1 and made
                            // odd: 20 gives 3, and 24 gives 4, then 5. Hidden marks get 0 and take
                            // no space. The option is read here, so the width holds until the item
                            // is shaped again.
                            if (_widthList[0] % 2 == 0) {
                                _widthList[0]++; // better to have an odd thickness
                            }
                        }
                        else {
                            _widthList[0] = 0;
                        }

                        _abc.AbcA = 0;
                        _abc.AbcB = (uint)_widthList[0];
                        _abc.AbcC = 0;
                    }

                    // calc item width:
                    _totalWidth = _abc.AbcA + (int)_abc.AbcB + _abc.AbcC;

                    // all shape & place OK
                }
            }

            return true;
        }

        // step forward or backward to the next glyph cluster;
        // (does not step if already at the end of range)

        private void _NextCluster(ref uint cluster, out int width, out uint glyphs)
        {
            // Consumes the glyph at cluster and every following glyph not flagged as a cluster
            // start. It returns their summed width and count and leaves cluster at the next
            // cluster start or at _glyphCount. The first glyph is read unconditionally, so cluster
            // must be below _glyphCount.
            width = 0;
            glyphs = 0;
            do {
                width += _widthList[cluster];
                glyphs += 1;
                cluster += 1;
            } while ((cluster < _glyphCount) && !_svaList[cluster].fClusterStart);
        }

        private void _PrevCluster(ref uint cluster, out int width, out uint glyphs)
        {
            // Steps backward: it decrements first, then continues until it reaches a cluster start
            // or glyph 0, so cluster ends on the start of the cluster just consumed. Its one
            // caller only passes values above 0.
            width = 0;
            glyphs = 0;
            do {
                cluster -= 1;
                width += _widthList[cluster];
                glyphs += 1;
            } while ((cluster > 0) && !_svaList[cluster].fClusterStart);
        }
        // break to parts
        public bool BreakLongLines(int lineWidth, int lineHeight, bool gRTL)
        {
            // Rebuilds _parts from scratch. Runs that fit lineWidth, and tags, get one part
            // spanning every glyph and the whole width, and false is returned. Longer runs are
            // split greedily on cluster boundaries, never inside a cluster, and true is returned;
            // each part is lineHeight tall and _totalHeight sums them.
            _parts.Clear();

            if (_totalWidth <= lineWidth || IsTag) {
                _parts.Add(
                    new LinePart(0, _glyphCount, 0, TotalWidth, lineHeight)
                    );
                _totalHeight = lineHeight;

                if (_parts.Count == 0) {
                    throw new ArgumentException("2 _parts is empty");
                }
                return false;
            }

            _totalHeight = 0;

            // Example LTR: lineWidth 25 and four clusters 10 wide give a part for glyphs 0-2 at
            // run x 0 to 20 and one for glyphs 2-4 at 20 to 40, with _totalHeight two line
            // heights.
            int currentWidth = 0;
            uint currentGlyphs = 0;

            // line break while > maxWidth

            if (RTL) {// RTL line breaks

                // RTL is broken from the last glyph backward, since the highest glyph indexes are
                // the logical start. xRTLMD and endw mark the upper end not yet assigned, so part
                // 0 holds the rightmost slice and each later part lies lower in glyph index and x.
                int xRTLMD = _totalWidth;
                uint endw = _glyphCount;

                for (uint curw = _glyphCount; curw > 0;) {
                    uint addGlyphs;
                    int addWidth;

                    _PrevCluster(ref curw, out addWidth, out addGlyphs);

                    // When the next cluster would overflow, the clusters collected so far become a
                    // part and the overflowing cluster starts the next one; the final part is
                    // flushed after the loop.
                    if (currentWidth + addWidth > lineWidth) {
                        // this cluster would not fit

                        _parts.Add(
                            new LinePart(
                            endw - currentGlyphs,
                            endw,
                            xRTLMD - currentWidth,
                            xRTLMD,
                            lineHeight
                            ));
                        _totalHeight += lineHeight;

                        endw -= currentGlyphs;
                        xRTLMD -= currentWidth;

                        currentGlyphs = addGlyphs;
                        currentWidth = addWidth;
                    }
                    else {
                        // add new glyph(s) as one cluster
                        currentGlyphs += addGlyphs;
                        currentWidth += addWidth;
                    }
                }
                _parts.Add(
                    new LinePart(
                    endw - currentGlyphs,
                    endw,
                    xRTLMD - currentWidth,
                    xRTLMD,
                    lineHeight
                    ));
                _totalHeight += lineHeight;
            }
            else {// LTR line breaks

                // xLTRSt and stw track where the next part starts in run x and glyph index; each
                // flush advances them by the part just emitted.
                int xLTRSt = 0;
                uint stw = 0;

                for (uint curw = 0; curw < _glyphCount;) {
                    uint addGlyphs;
                    int addWidth;

                    _NextCluster(ref curw, out addWidth, out addGlyphs);

                    if (currentWidth + addWidth > lineWidth) {
                        // this cluster would not fit

                        _parts.Add(
                            new LinePart(
                            stw,
                            stw + currentGlyphs,
                            xLTRSt,
                            xLTRSt + currentWidth,
                            lineHeight
                            ));
                        _totalHeight += lineHeight;

                        stw += currentGlyphs;
                        xLTRSt += currentWidth;

                        currentGlyphs = addGlyphs;
                        currentWidth = addWidth;
                    }
                    else {
                        // add new glyph(s) as one cluster
                        currentGlyphs += addGlyphs;
                        currentWidth += addWidth;
                    }
                }
                _parts.Add(
                    new LinePart(
                    stw,
                    stw + currentGlyphs,
                    xLTRSt,
                    xLTRSt + currentWidth,
                    lineHeight
                    ));
                _totalHeight += lineHeight;
            }

            if (_parts.Count == 0) {
                throw new ArgumentException("3 _parts is empty");
            }

            return true;
        }
        //set X and Y of all parts
        public void SetXY(int X, int Y, int lineHeight, bool gRTL, Rectangle bounds)
        {
            // Single-part items are shifted by X and Y. Wrapped items ignore X: each part is
            // pinned to bounds.Left, or right-aligned to bounds.Right in an RTL grid, and stacked
            // lineHeight apart from Y. Both paths add to the stored coordinates, so a second call
            // without rebuilding the parts moves them again.
            if (!Multiline) {
                LinePart part = _parts[0];
                part.X += X;
                part.Y += Y;
                _parts[0] = part;
                return;
            }

            for (int ii = 0; ii < _parts.Count; ii++) {
                LinePart part = _parts[ii];
                part.X += (gRTL ? bounds.Right - part.Width : bounds.Left);

                part.Y += Y + ii * lineHeight;
                _parts[ii] = part;
            }
        }

        // PaintItemBackground
        public void PaintItemBackground(IntPtr hdc, bool gRTL, EditBoxOptions options, ref Rectangle selEmbedRect)
        {

            // selEmbedRect gets it's union of all the selected item background rects,
            // so that we can know where to leave a cavity in the background for embeds
            // in the negotiation

            // prepare colours
            Color[] itemEolBG = new Color[_attrList.Length];

            // Each char's background is resolved first. In test mode, unselected chars then get
            // diagnostic colours applied in order, each check replacing or adjusting channels of
            // the one before. A result still white keeps the normal colour.
            for (int i = 0; i < _attrList.Length; i++) {
                itemEolBG[i] = BG(i, options);
            }

            if (options.Test) {
                // prepare test mode colors

                for (int ii = 0; ii < _len; ii++) {
                    if (!this.Attr(ii).sel) {

                        Color C = Color.White;

                        if (_analysis.fRTL && options.ShowRTLItems) {
                            C = Color.Wheat;
                        }
                        if (options.ShowBIDILevels) {
                            // Each embedding level takes 30 off green and blue: level 1 gives
                            // (255, 225, 225) and level 2 gives (255, 195, 195).
                            C = Color.FromArgb(
                                255,
                                255 - _analysis.state.uBIDILevel * 30, 255 - _analysis.state.uBIDILevel * 30
                                );
                        }
                        if (_logAttrList[ii].fSoftBreak && options.ShowWordBreaks) {
                            C = Color.FromArgb(C.R, 64, 64);
                        }
                        if (_logAttrList[ii].fWhiteSpace && options.ShowUnicodeWS) {
                            C = Color.FromArgb(64, C.G, 64);
                        }
                        if (_attrList[ii].itemStart && options.ShowOriginalItemStarts) {
                            C = Color.FromArgb(64, 64, C.B);
                        }
                        if (_logAttrList[ii].fCharStop && options.ShowCharStops) {
                            C = Color.FromArgb(C.R, C.G, 64);
                        }
                        if (_logAttrList[ii].fWordStop && options.ShowWordStops) {
                            C = Color.FromArgb(C.R, 64, C.B);
                        }
                        if (_attrList[ii].fCJKBreak && options.ShowCJKBreak) {
                            C = Color.FromArgb(192, 192, 192);
                        }
                        if (_attrList[ii].fCJK_OP && options.ShowCJKBreak) {
                            C = Color.FromArgb(192, 0, 0);
                        }
                        if (_attrList[ii].fCJK_CL && options.ShowCJKBreak) {
                            C = Color.FromArgb(0, 0, 192);
                        }

                        if (C != Color.White) {
                            itemEolBG[ii] = C;
                        }
                    }
                }
            }

            // the zero char is pivotal 
            Attr attrc = Attr(0);
            // Painting starts from char 0's colour, attributes and part, with a zero-width
            // rectangle at that part's origin that grows as chars are consumed.
            Color currentBG = itemEolBG[0];

            int partIX = _PartIX(0);

            // create initial, totally empty background rect
            Rectangle backgroundRect = new Rectangle(_parts[partIX].X, _parts[partIX].Y, 0, _parts[partIX].Height);

            int charIX, clusterFirstI;

            // The loop runs one step past the end to flush the last cluster. A cluster ends where
            // _clusterList changes, so each pass handles the chars from clusterFirstI up to charIX
            // that share glyphs.
            for (charIX = 0, clusterFirstI = 0; charIX <= _len; charIX++) {
                if (charIX == _len ||
                    _clusterList[clusterFirstI] != _clusterList[charIX]) {
                    int g1 = 0, g2 = 0;
                    GetGlyphClusterIndices(charIX, clusterFirstI, ref g1, ref g2);

                    int clusterW = 0;
                    for (; g1 <= g2; ) {
                        clusterW += _widthList[g1++];
                    }

                    // A cluster's width is split evenly among its chars, and the remainder is
                    // added when ii reaches charIX. A 10-pixel cluster of 3 chars gives each 3
                    // pixels plus 1 extra, so rectangles still total the cluster width.
                    int fract = clusterW / (charIX - clusterFirstI);

                    for (int ii = clusterFirstI; ii <= charIX; ii++) {
                        if (ii == charIX) {
                            backgroundRect.Width += clusterW - fract * (charIX - clusterFirstI);
                        }

                        // A rectangle is flushed whenever colour, selection or part changes, or at
                        // the end; the next one starts at its right edge with zero width.
                        if (ii == _len || currentBG != itemEolBG[ii] || attrc.sel != _attrList[ii].sel || partIX != _PartIX(ii)) {
                            // BG color, selBk ignored

                            _PaintRectBG(hdc, partIX, backgroundRect, gRTL, attrc, currentBG, ref selEmbedRect);
                            backgroundRect.X += backgroundRect.Width;
                            backgroundRect.Width = 0;
                        }

                        if (ii != charIX) {
                            attrc = Attr(ii);
                            currentBG = itemEolBG[ii];

                            // Crossing into another part restarts the rectangle at that part's
                            // screen origin and height, since parts sit on different lines.
                            if (partIX != _PartIX(ii)) {
                                partIX = _PartIX(ii);

                                backgroundRect.X = _parts[partIX].X;
                                backgroundRect.Y = _parts[partIX].Y;
                                backgroundRect.Width = 0;
                                backgroundRect.Height = _parts[partIX].Height;
                            }
                            backgroundRect.Width += fract;
                        }
                    }
                    clusterFirstI = charIX;
                }
            }
        }

        // _PaintRectBG
        private void _PaintRectBG(IntPtr hdc, int partIX, Rectangle rc, bool gRTL, Attr attr, Color bgColor, ref Rectangle selEmbedRect)
        {
            // With truncation, toSpace is the budget left for this part after earlier parts are
            // subtracted. Rectangles starting beyond it are dropped, and one straddling it is cut
            // at the limit, measured from the part's screen X.
            if (Truncated) {
                int toSpace = _totalTruncWidth;

                // subtract previous parts from total
                for (int ii = 0; ii < partIX && ii < _parts.Count; ii++) {
                    toSpace -= _parts[ii].Width;
                }

                // skip it all coz this part is to right or left of truncation width
                if (rc.Left - _parts[partIX].X > toSpace) {
                    return;
                }

                // trunc this part to "last" RECT
                if (rc.Left + rc.Width - _parts[partIX].X > toSpace) {
                    rc.Width = _parts[partIX].X + toSpace - rc.Left;
                }
            }

            if (_analysis.fRTL) {
                // since we're cheating by drawing RTL on LTR, and GDI/DC messes with us;
                // mirror the rectangle within its part

                int step_x = _parts[partIX].X * 2 + _parts[partIX].Width - rc.Right - rc.Left;
                // The rectangle is reflected about its part's centre, because widths were
                // accumulated in char order from the part's left. Example: part at 100, width 50,
                // and rect 100 to 110 give step 40, moving it to 140 to 150.
                rc.Offset(step_x, 0);
            }

            RECT rc0 = new RECT(rc);

            // A solid brush is created and deleted for each rectangle.
            IntPtr hbr = Gdi32.CreateSolidBrush(ColorTranslator.ToWin32(bgColor));
            Gdi32.FillRect(hdc, ref rc0, hbr);
            Gdi32.DeleteObject(hbr);

            // mark selected BK's
            if (attr.sel) {
                // Selected areas are removed from the DC clip region, so later drawing on this DC
                // leaves them alone. They are merged into selEmbedRect, where a default rectangle
                // counts as nothing collected yet.
                Gdi32.ExcludeClipRect(hdc, rc.Left, rc.Top, rc.Right, rc.Bottom);
                selEmbedRect = selEmbedRect == default(Rectangle) ? rc : Rectangle.Union(selEmbedRect, rc);
            }
        }

        //PaintItemForeground
        public unsafe void PaintItemForeground(IntPtr hdc, bool gRTL, EditBoxOptions options, UniscribeFont uscFont)
        {
            // if this item is a tag, just display the stored image
            if (IsTag) {
                // A tag image is drawn only whole: when truncation leaves less than its width,
                // nothing is drawn, marks included.
                if (!Truncated || ItemTag.Image.Width <= _totalTruncWidth) {
                    // paint image
                    using (Graphics g = Graphics.FromHdc(hdc)) {
                        ColorMatrix cm = new ColorMatrix();

                        // Matrix33 scales alpha, so temporary tags are drawn at a quarter opacity.
                        cm.Matrix33 = (this.Attr(0).temporary) ? 0.25f : 1.0f;

                        ImageAttributes ia = new ImageAttributes();

                        ia.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                        // Selected tags draw ImageS instead of Image, each at its own size from
                        // the first part's origin.
                        if (this.Attr(0).sel) {
                            int w = ItemTag.ImageS.Width;
                            int h = ItemTag.ImageS.Height;

                            g.DrawImage(
                                ItemTag.ImageS, new Rectangle(_parts[0].X, _parts[0].Y, w, h),
                                0, 0, w, h, GraphicsUnit.Pixel,
                                ia);
                        }
                        else {
                            int w = ItemTag.Image.Width;
                            int h = ItemTag.Image.Height;

                            g.DrawImage(
                                ItemTag.Image, new Rectangle(_parts[0].X, _parts[0].Y, w, h),
                                0, 0, w, h, GraphicsUnit.Pixel,
                                ia);
                        }
                        ia.Dispose();
                    }

                    // display it's tracked status too.

                    TrackMark(
                        hdc, _attrList[0], _parts[0].X, _parts[0].X + _parts[0].Width, _parts[0].Y, _parts[0].Height, options
                        );

                    AutoPickMark(
                        hdc, _attrList[0], _parts[0].X, _parts[0].X + _parts[0].Width, _parts[0].Y, _parts[0].Height, options
                        );
                }
            }
            else if (options.ShowNonPrintable && (Text[0] == '\u200e' || Text[0] == '\u200f')) {
                // draw LRM/RLM as arrow marks

                using (Graphics g = Graphics.FromHdc(hdc)) {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    Rectangle rc = new Rectangle(_parts[0].X, _parts[0].Y,
                        _parts[0].Width, _parts[0].Height);

                    using (Pen p = new Pen(FG(0, options), Math.Max(1f, rc.Height / 24f))) {
                        p.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

                        // r is half the mark width, e.g. 2 for a 5-pixel mark. LRM is a vertical
                        // stem and a bar at height r ending in a rightward arrowhead, and RLM is
                        // its mirror; pen width is a 24th of the height, at least 1.
                        int r = rc.Width / 2;
                        if (Text[0] == '\u200e') {
                            g.DrawLine(p, rc.Left, rc.Top + r, rc.Left, rc.Bottom - 1);
                            g.DrawLine(p, rc.Left, rc.Top + r, rc.Right - 1, rc.Top + r);

                            g.DrawLine(p, rc.Left + r, rc.Top, rc.Right - 2, rc.Top + r);
                            g.DrawLine(p, rc.Left + r, rc.Top + r + r, rc.Right - 2, rc.Top + r);
                        }
                        else if (Text[0] == '\u200f') {
                            g.DrawLine(p, rc.Right - 1, rc.Top + r, rc.Right - 1, rc.Bottom - 1);
                            g.DrawLine(p, rc.Right - 1, rc.Top + r, rc.Left, rc.Top + r);

                            g.DrawLine(p, rc.Left + r, rc.Top, rc.Left + 1, rc.Top + r);
                            g.DrawLine(p, rc.Left + r, rc.Top + r + r, rc.Left + 1, rc.Top + r);
                        }
                    }

                    TrackMark(
                        hdc, _attrList[0],
                        _parts[0].X,
                        _parts[0].X + _parts[0].Width,
                        _parts[0].Y,
                        _parts[0].Height,
                        options);

                    // display it's tracked status too.
                    AutoPickMark(
                        hdc, _attrList[0],
                        _parts[0].X,
                        _parts[0].X + _parts[0].Width,
                        _parts[0].Y,
                        _parts[0].Height,
                        options);
                }
            }
            else {
                // paint glyph runs, starting at the first part

                int penX = _parts[0].X;

                // totalW counts painted width from the item's start, the same measure as
                // _totalTruncWidth.
                int totalW = 0; // total of painted glyph-widths for Truncation purposes

                int rundir = 1;
                uint prevMapMode = 0;

                // RTL text is drawn right-aligned from the item's right end, parts[0].X +
                // TotalWidth - 1, and the pen moves leftward run by run.
                if (_analysis.fRTL) {
                    // GDI/DC trick: RTL on LTR
                    prevMapMode = Gdi32.SetTextAlign(hdc, Gdi32.TA_RIGHT);
                    penX = _parts[0].X + TotalWidth - 1;
                    rundir = -1;
                }


                // paint runs of glyphs in equal colour and foreground settings;
                // (go 1 extra char to flush the last run)

                int lasti = 0;

                // A run grows while foreground colour, curly, tracking, auto-pick and part all
                // match its first char lasti. At the first difference, or at _len, it is extended
                // to the end of the current cluster, so no cluster is split between colours.
                for (int charIX = 0; charIX <= _len; charIX++) {
                    // collect similarly colored runs

                    // changes to grouping:
                    // attr changes
                    // part changes			
                    if (charIX != _len
                        && FG(charIX, options) == FG(lasti, options)
                        && _attrList[charIX].curly1 == _attrList[lasti].curly1
                        && _attrList[charIX].curly2 == _attrList[lasti].curly2
                        && _attrList[charIX].inserted == _attrList[lasti].inserted
                        && _attrList[charIX].deleted == _attrList[lasti].deleted
                        && _attrList[charIX].autoPick == _attrList[lasti].autoPick
                        && _PartIX(charIX) == _PartIX(lasti)
                        ) {
                        continue;
                    }

                    // extend the run to the end of the current cluster
                    while (charIX < _len && _clusterList[charIX - 1] == _clusterList[charIX]) {
                        // charIX is at least 1 here, since char 0 always matches itself, so
                        // reading charIX - 1 stays in range.
                        charIX++;
                    }

                    // find glyph range
                    int asGl = 0, aeGl = 0;
                    // The run's chars lasti to charIX-1 become an inclusive glyph range.
                    GetGlyphClusterIndices(charIX, lasti, ref asGl, ref aeGl);

                    int runWidth;

                    // With truncation, glyphs are added until the next would pass the budget. RTL
                    // trims the low glyph indexes (visual left, the logical end) and LTR the high
                    // ones, matching TruncPos.
                    if (_analysis.fRTL) {
                        runWidth = 0;

                        for (int ii = aeGl; ii >= asGl; ii--) {
                            if (Truncated && totalW + runWidth + _widthList[ii] > _totalTruncWidth) {
                                asGl = ii + 1;
                                break;
                            }

                            runWidth += _widthList[ii];
                        }
                    }
                    else {
                        runWidth = 0;

                        for (int ii = asGl; ii <= aeGl; ii++) {
                            if (Truncated && totalW + runWidth + _widthList[ii] > _totalTruncWidth) {
                                aeGl = ii - 1;
                                break;
                            }

                            runWidth += _widthList[ii];
                        }
                    }

                    // paint glyphs

                    Gdi32.SetTextColor(hdc, ColorTranslator.ToWin32(FG(lasti, options)));

                    int glyphCount = (int)(aeGl - asGl + 1);

                    bool runLineEnd = false;
                    int runPartIX;
                    // _PartXY turns the pen position into the screen point of the part holding it.
                    // RTL drawing is shifted right by _RTLLeftOffset, and every run moves down by
                    // the font's subScriptOffset.
                    Point runXY = _PartXY(penX, gRTL, ref runLineEnd, out runPartIX);

                    // fixed pins the three per-glyph arrays, so ScriptTextOut gets pointers
                    // starting at asGl.
                    fixed (ushort* glList = &_glyphList[asGl]) {
                        fixed (int* wdList = &_widthList[asGl]) {
                            fixed (GOffset* ofList = &_offsetList[asGl]) {
                                UniScribe.ScriptTextOut(
                                    hdc,
                                    ref uscFont.scriptCache,

                                    runXY.X + (RTL ? _RTLLeftOffset : 0), runXY.Y + uscFont.subScriptOffset,
                                    0,
                                    IntPtr.Zero,

                                    ref _analysis,

                                    IntPtr.Zero,
                                    0,
                                    glList,
                                    (uint)glyphCount,
                                    wdList,
                                    IntPtr.Zero,
                                    ofList
                                    );
                            }
                        }
                    }

                    // Decorations take runXY and a signed width, so for RTL they extend leftward
                    // from the right-aligned pen.
                    DrawCurly12(hdc, rundir, lasti, runWidth, runXY);

                    // draw text marks
                    TrackMark(
                        hdc, _attrList[lasti],
                        runXY.X,
                        runXY.X + runWidth * rundir,
                        runXY.Y,
                        _parts[_PartIX(lasti)].Height,
                        options);

                    // display it's auto-pick status too.
                    AutoPickMark(
                        hdc, _attrList[lasti],
                        runXY.X,
                        runXY.X + runWidth * rundir,
                        runXY.Y,
                        _parts[_PartIX(lasti)].Height,
                        options);

                    // display IME candidate selection areas and decorations
                    DrawIMEUnderlines(
                        hdc,
                        rundir,
                        lasti,
                        runWidth,
                        runXY,
                        options);
                    // move to next cluster

                    penX += runWidth * rundir;
                    // penX moves by the signed width and totalW by the plain width; lasti then
                    // starts the next run at the char that ended this one.
                    totalW += runWidth;
                    if (Truncated && totalW > _totalTruncWidth) {
                        break;
                    }

                    lasti = charIX;
                }

                if (_analysis.fRTL) {
                    // restore original text alignment
                    Gdi32.SetTextAlign(hdc, prevMapMode);
                }
            }

            #region Draw drawing highlights

            // Debug outline of every part, inset one pixel: a red frame for EOL items and a dotted
            // focus rectangle otherwise.
            if (options.ShowItemRectangles) {
                for (int ii = 0; ii < _parts.Count; ii++) {
                    RECT wRC = new RECT(_parts[ii].X, _parts[ii].Y, _parts[ii].Width, _parts[ii].Height);
                    Gdi32.InflateRect(ref wRC, -1, -1);

                    if (EOL) {
                        IntPtr hbr = Gdi32.CreateSolidBrush(ColorTranslator.ToWin32(Color.Red));
                        Gdi32.FrameRect(hdc, ref wRC, hbr);
                        Gdi32.DeleteObject(hbr);
                    }
                    else {
                        Gdi32.DrawFocusRect(hdc, ref wRC);
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// The red curly1 line is skipped when the run's first char is whitespace. The blue curly2
        /// line is always drawn and sits one pixel lower.
        /// </summary>
        private void DrawCurly12(IntPtr hdc, int runDir, int lasti, int runWidth, Point pos)
        {
            if (_attrList[lasti].curly1) {

                // skip WS
                if (!_logAttrList[lasti].fWhiteSpace) {
                    drawCurly(hdc, runDir, runWidth, lasti, pos, Color.Red, 4);
                }
            }
            if (_attrList[lasti].curly2) {
                drawCurly(hdc, runDir, runWidth, lasti, pos, Color.Blue, 3);
            }
        }

        private void drawCurly(
            IntPtr hdc,
            int runDir, int runWidth,
            int lasti,
            Point pos, Color color, int offsetFromBottom
            )
        {
            using (Graphics g = Graphics.FromHdc(hdc)) {
                using (Pen p = new Pen(color, 1)) {
                    // Three dotted lines make a wave: a 1-on-3-off dash at y and again at y+2,
                    // then a 1-on-1-off dash at y+1 between them. The first line starts 2 pixels
                    // in and the middle one 1 pixel in.
                    p.DashPattern = new float[2] { 1, 3 };

                    int y_start = pos.Y + _parts[_PartIX(lasti)].Height - offsetFromBottom;
                    g.DrawLine(p, pos.X + 2, y_start, pos.X + runWidth * runDir - 2, y_start);
                    y_start += 2;
                    g.DrawLine(p, pos.X + 0, y_start, pos.X + runWidth * runDir, y_start);

                    p.DashPattern = new float[2] { 1, 1 };
                    y_start--;
                    g.DrawLine(p, pos.X + 1, y_start, pos.X + runWidth * runDir - 1, y_start);
                }
            }
        }

        private void DrawIMEUnderlines(
            IntPtr hdc,
            int runDir,
            int lasti,
            int runWidth,
            Point pos,
            EditBoxOptions options)
        {
            Attr attr = Attr(lasti);

            if (attr.IMEAttr != 0) {
                int y_height = _parts[_PartIX(lasti)].Height;

                // Thickness grows with height: 16 pixels give 1.0 and 32 give 1.5. The line is
                // drawn one thickness above the part's bottom.
                float lineThickness = y_height / 32f + .5f;

                Color c = options.GetColor(EditBoxColors.Text);

                // IME_TARGET_NOTCONVERTED and unknown nonzero values keep the plain text colour
                // and base thickness.
                switch (attr.IMEAttr) {
                // Blend8 strength 2 mixes 17 percent text colour into the background, giving a
                // faint underline.
                case IME_CONVERT:
                    // draw lighter underline
                    c = Blend8(c, options.GetColor(EditBoxColors.Background0), 2);
                    break;

                case IME_TARGET_CONVERTED:
                    // draw double thickness underline
                    lineThickness *= 2;
                    break;

                case IME_INPUT:
                    // draw green underline
                    c = Color.Green;
                    break;

                case IME_FIXEDCONVERTED:
                    // emphasize fixed converted data: 
                    c = options.GetColor(EditBoxColors.SelText);
                    break;

                case IME_INPUT_ERROR:
                    // draw red underline
                    c = Color.Red;
                    break;
                }

                // apply 
                using (Graphics g = Graphics.FromHdc(hdc)) {
                    float
                        y_start = pos.Y + y_height - lineThickness;

                    using (Pen p = new Pen(c, lineThickness)) {
                        g.DrawLine(p, pos.X, y_start, pos.X + runWidth * runDir, y_start);
                    }
                }
            }
        }

        // tracked status mark

        private void TrackMark(
            IntPtr hdc, Attr a,
            int x1, int x2, int y0, int lineHeight,
            EditBoxOptions options
            )
        {
            // display it's tracked status too.
            if (a.deleted || a.inserted) {
                using (Graphics g = Graphics.FromHdc(hdc)) {
                    // Deleted text gets a strike line just below mid-height, and inserted text an
                    // underline one thickness above the bottom; deleted wins when both are set. A
                    // 20-pixel line gives thickness 1.125, strike at y0 + 11.125 and underline at
                    // y0 + 18.875.
                    float lineThickness = lineHeight / 32f + .5f;

                    float y1 = (
                        a.deleted
                        ? y0 + lineHeight / 2 + lineThickness
                        : y0 + lineHeight - lineThickness
                        );

                    Color c = (
                        a.deleted
                        ? options.GetColor(EditBoxColors.DeletionText)
                        : options.GetColor(EditBoxColors.InsertionText)
                        );

                    using (Pen p = new Pen(c, lineThickness)) {
                        g.DrawLine(p, x1, y1, x2, y1);
                    }
                }
            }
        }

        private void AutoPickMark(
            IntPtr hdc, Attr a,
            int x1, int x2, int y0, int lineHeight,
            EditBoxOptions options
            )
        {
            // display it's auto-pick status
            if (a.autoPick == Uniscribe.Attr.interval.none) {
                return;
            }

            using (Graphics g = Graphics.FromHdc(hdc)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                float lineThickness = 1;

                // y1 is the baseline one pixel above the bottom and y2 sits at 70 percent of that,
                // so a 20-pixel line gives y0 + 19 and y0 + 13.3. open draws a left tick and
                // baseline, close a baseline and right tick, middle only the baseline and
                // standalone both ticks, so adjacent runs join into one bracket.
                float
                    y1 = y0 + lineHeight - lineThickness,
                    y2 = y0 + (lineHeight - lineThickness) * 0.7f;

                // Beige keeps the mark visible on the selection background; dark blue is used
                // otherwise.
                Color c = (
                    a.sel
                    ? Color.Beige
                    : Color.DarkBlue
                    );

                using (Pen p = new Pen(c, lineThickness)) {
                    p.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    PointF[] pts = null;

                    switch (a.autoPick) {
                    case Uniscribe.Attr.interval.open:
                        pts = new PointF[3] { new PointF(x1, y2), new PointF(x1, y1), new PointF(x2, y1) };
                        break;
                    case Uniscribe.Attr.interval.middle:
                        pts = new PointF[2] { new PointF(x1, y1), new PointF(x2, y1) };
                        break;
                    case Uniscribe.Attr.interval.close:
                        pts = new PointF[3] { new PointF(x1, y1), new PointF(x2, y1), new PointF(x2, y2) };
                        break;
                    case Uniscribe.Attr.interval.standalone:
                        pts = new PointF[4] { new PointF(x1, y2), new PointF(x1, y1), new PointF(x2, y1), new PointF(x2, y2) };
                        break;
                    }

                    g.DrawLines(p, pts);
                }
            }
        }

        // check if any of the attributes of the item is inserted or deleted
        internal bool Tracked {
            // True when any char carries an insertion or deletion mark.
            get {
                foreach (Attr a in AttrList()) {
                    if (a.inserted || a.deleted) {
                        return true;
                    }
                }
                return false;
            }
        }

        // blends Foreground and Background colors in 8 levels of intensity;
        // strength is clamped to 7, which returns the Foreground color
        private static Color Blend8(Color F, Color B, uint strength)
        {
            // strength 0..7 selects the mix ratio of the Foreground color
            double[] S = { 0, .12, .17, .24, .34, .49, .7, 1.0 };

            // s is the foreground share, rising unevenly from background at 0 to foreground at 7,
            // and each channel is truncated to a byte. Example: strength 2 with red over white
            // gives s = .17, so red stays 255 and green and blue become 211.
            if (strength > 7) {
                strength = 7;
            }

            double s = S[strength];

            byte	R = (byte)( (double)F.R * s + (double)B.R * ( 1 - s ) ),
                    G = (byte)( (double)F.G * s + (double)B.G * ( 1 - s ) ),
                    b = (byte)( (double)F.B * s + (double)B.B * ( 1 - s ) );

            return Color.FromArgb(R, G, b);
        }

        /// <summary>
        /// Hit test over every part, half-open on right and bottom. lrMargin narrows each part on
        /// both sides, so X 10, Width 20 and margin 2 accept x from 12 to 27.
        /// </summary>
        internal bool ContainsXY(int x, int y, int lrMargin=0) {
            foreach (LinePart part in _parts) {
                if (x >= (part.X + lrMargin) && x < (part.X + part.Width - lrMargin) && y >= part.Y && y < (part.Y + part.Height)) {
                    return true;
                }
            }
            return false;
        }
    }
}
