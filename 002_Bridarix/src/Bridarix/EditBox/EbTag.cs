/*
 * Represents one tag embedded in edit-box text as an inline object at a character position,
 * wrapping an optional MemoQ inline tag whose type decides the tag's shape. A tag without inline
 * tag data is the MemoQ kind and is shown as its number in braces. The other kinds are drawn as
 * pointed badges holding the text the options supply. CreateImage must run first: it fixes font,
 * direction and text, sizes the bitmaps and draws them, and ReCreateImage later repaints the same
 * bitmaps. Dispose releases the bitmaps, and Clone copies the tag's state without them.
 */
using System;
using System.Drawing;
using Uniscribe;

namespace Bridarix.EditBox
{
    [Serializable]
    public class EbTag : InlineObject
    {
        private bool _disposed;
        private Bitmap _bmp; // normal
        /// <summary>
        /// For non-MemoQ tags CreateImage makes this the same object as _bmp, so the selected state
        /// shows the normal image.
        /// </summary>
        private Bitmap _bmpS; // selected
        /// <summary>
        /// Filled in by CreateImage: braces around QIX for MemoQ tags, otherwise the text returned
        /// by the options' GetTagText.
        /// </summary>
        private string _text;
        /// <summary>
        /// Set through GetTagText in CreateImage; it switches background, border and text to the
        /// Special colour set.
        /// </summary>
        private bool _bSpecial;
        /// <summary>
        /// Set by CreateImage; it mirrors the Open and Close shapes in _CalculatePolygon.
        /// </summary>
        private bool _RTL;
        private MemoQ.CoreStructures.InlineTag _tagdata;
        /// <summary>
        /// Character index of the tag's placeholder in the edited text.
        /// </summary>
        private int _pos;
        private OpeningType _open;
        /// <summary>
        /// Stays -1 until the QIX setter runs, so a MemoQ tag drawn before then shows "{-1}".
        /// </summary>
        private int _QIX;
        /// <summary>
        /// Replaced by the face passed to CreateImage, which ReCreateImage then reuses.
        /// </summary>
        private string _fontFace = "Arial";

        #region constructors descructors
        /// <summary>
        /// Used only by Clone, which sets the fields itself.
        /// </summary>
        private EbTag() { }

        /// <summary>
        /// A null itag gives the MemoQ kind, which Numbered and Structural report as true. A tag
        /// type outside the three handled cases leaves _open at its enum default, Open.
        /// </summary>
        public EbTag(int pos, MemoQ.CoreStructures.InlineTag itag = null)
        {
            _tagdata = itag;
            _pos = pos;
            if (itag == null)
                _open = OpeningType.MemoQ;
            else
            {
                switch (itag.TagType)
                {
                    case MemoQ.CoreStructures.InlineTagTypes.Opening:
                        _open = OpeningType.Open;
                        break;
                    case MemoQ.CoreStructures.InlineTagTypes.Closing:
                        _open = OpeningType.Close;
                        break;
                    case MemoQ.CoreStructures.InlineTagTypes.Empty:
                        _open = OpeningType.Empty;
                        break;
                }
            }
            _QIX = -1;
        }

        /// <summary>
        /// Builds tag data from the given text rather than taking it from a segment. The text is
        /// kept only inside the new InlineTag, because _text is set later by CreateImage.
        /// </summary>
        public EbTag(string text, OpeningType type, int pos)
        {
            _pos = pos;
            _open = type;
            _QIX = -1;
            MemoQ.CoreStructures.InlineTagTypes openType = MemoQ.CoreStructures.InlineTagTypes.Empty;
            switch (type)
            {
                case OpeningType.Open:
                    openType = MemoQ.CoreStructures.InlineTagTypes.Opening;
                    break;
                case OpeningType.Close:
                    openType = MemoQ.CoreStructures.InlineTagTypes.Closing;
                    break;
                case OpeningType.Empty:
                    openType = MemoQ.CoreStructures.InlineTagTypes.Empty;
                    break;
                case OpeningType.MemoQ:
                    // MemoQ tags carry no tag data, so the constructor returns before any
                    // InlineTag is built.
                    _tagdata = null;
                    return;
            }
            // Every inline tag built here gets the same fixed two-entry attribute array.
            MemoQ.CoreStructures.AttrValPair avpr = new MemoQ.CoreStructures.AttrValPair("race", "Caucasian", false);
            MemoQ.CoreStructures.AttrValPair avph = new MemoQ.CoreStructures.AttrValPair("hair", "blonde", false);
            MemoQ.CoreStructures.AttrValPair[] avp = new MemoQ.CoreStructures.AttrValPair[2] { avpr, avph };
            _tagdata = new MemoQ.CoreStructures.InlineTag(openType, text, avp);
        }


        /// <summary>
        /// Passes false, so the bitmaps are left alone and only the disposed flag is set.
        /// </summary>
        ~EbTag()
        {
            dispose(false);
        }

        public override void Dispose() 
        {
            dispose(true);
        }

        /// <summary>
        /// Acts once; later calls see _disposed and do nothing. Bitmaps are disposed only on the
        /// path from Dispose.
        /// </summary>
        protected virtual void dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_bmp != null)
                        _bmp.Dispose();
                    if (_bmpS != null)
                        _bmpS.Dispose();
                    // Tell the Garbage Collector not to call the finalizer. Since you've already done all of the work.
                    GC.SuppressFinalize(this);
                }
                _disposed = true;
            }
        }
        #endregion

        #region cloneing
        // We need a unique copy method for Undo.
        // If we used the copy constructor, a pointer to the original EbTag would be stored.
        public override object Clone()
        {
            // The clone shares _tagdata with the original but gets no bitmaps, so its Image and
            // ImageS are null until CreateImage runs on it; its _disposed starts false.
            EbTag newTag = new EbTag()
            {
                _tagdata = this._tagdata,
                _pos = _pos,
                _open = this._open,
                _QIX = this._QIX,
                _text = this._text,
                _bSpecial = this._bSpecial,
                _fontFace = this._fontFace,
                _RTL = this._RTL
            };
            return newTag;
        }
        #endregion

        #region accessors
        public override int Pos
        {
            get { return _pos; }
            set { _pos = value; }
        }

        public OpeningType Type
        {
            get
            {
                return _open;
            }
        }

        /// <summary>
        /// Short plain-text marker for the tag kind; the empty string is reached only for a value
        /// outside the four named kinds.
        /// </summary>
        public override string URDisplayText
        {
            get 
            {
                switch (_open)
                {
                    case OpeningType.Close: return "<]";
                    case OpeningType.Empty: return "<>";
                    case OpeningType.MemoQ: return "{}";
                    case OpeningType.Open: return "[>";
                }
                return "";
            }
        }

        public MemoQ.CoreStructures.InlineTag TagData
        {
            get { return _tagdata; }
        }

        public override Bitmap Image
        {
            get { return _bmp; }
        }

        public override Bitmap ImageS
        {
            get { return _bmpS; }
        }

        /// <summary>
        /// True only for the MemoQ kind, that is a tag built without inline tag data.
        /// </summary>
        public override bool Numbered
        {
            get { return (_open == OpeningType.MemoQ) ? true : false; }
        }

        public bool Structural
        {
            get { return Numbered; }
        }

        public enum OpeningType { Open, Close, Empty, MemoQ };
        #endregion

        #region drawing
        /// <summary>
        /// Computes, in bitmap pixels, the filled outline, an optional tip triangle and the text
        /// origin for one tag kind. lf is height/16 and serves as side margin; lf2 insets top and
        /// bottom. Example: height 32 gives lf 2 and lf2 4, so an Open left-to-right tag spans y 4
        /// to 28, with its point at (width-2, 16) and its slant starting 10 pixels (integer
        /// height/3) before the point.
        /// </summary>
        private void _CalculatePolygon(int height, float fontHeight, int width, bool RTL, OpeningType open, out PointF[] poly1, out PointF[] poly2, out PointF textBase)
        {
            float lf = 2.0f * ((float)height / 32.0f);
            float lf2 = 2.0f * lf;
            switch (open)
            {
                // With RTL the Open shape points left and the text starts after the point. Close
                // is its mirror, so each direction's Close outline equals the other direction's
                // Open outline.
                case OpeningType.Open:
                    if (RTL)
                    {
                        poly1 = new PointF[] {new PointF(width-lf,lf2), new PointF(width-lf,height-lf2), new PointF(lf+(height/3),height-lf2), new PointF(lf,(height/2)),
                            new PointF(lf+(height/3),lf2)};
                        // The tip triangle covers the part of the point within 55% of its length
                        // from the tip; _DrawImages fills it in the border colour.
                        poly2 = new PointF[] { new PointF(lf + (height / 3) * 0.55f, lf + ((height/2) - lf) * 0.45f), new PointF(lf, height / 2),
                            new PointF(lf + (height / 3) * 0.55f, height - lf - ((height/2) - lf) * 0.45f) }; // '<'
                        // The text y centres the font's line height in the bitmap: (height -
                        // fontHeight) / 2.
                        textBase = new PointF(lf + (height / 3), (height - fontHeight) * 0.5f);
                    }
                    else
                    {
                        poly1 = new PointF[] {new PointF(lf,lf2), new PointF(lf,height-lf2), new PointF(width-lf-(height/3),height-lf2), new PointF(width-lf,(height/2)),
                            new PointF(width-lf-(height/3),lf2)};
                        poly2 = new PointF[] { new PointF(width - lf - (height / 3) * 0.55f, lf + ((height/2) - lf) * 0.45f), new PointF(width - lf, height / 2),
                            new PointF(width - lf - (height / 3) * 0.55f, height - lf - ((height/2) - lf) * 0.45f) }; // '>'
                        textBase = new PointF(lf, (height - fontHeight) * 0.5f);
                    }
                    return;
                // Close shapes have no tip triangle; poly2 is null and _DrawImages skips it.
                case OpeningType.Close:
                    if (RTL)
                    {
                        poly1 = new PointF[] {new PointF(lf,lf2), new PointF(lf,height-lf2), new PointF(width-lf-(height/3),height-lf2), new PointF(width-lf,(height/2)),
                            new PointF(width-lf-(height/3),lf2)};
                        poly2 = null;  // '/>'
                        textBase = new PointF(lf, (height - fontHeight) * 0.5f);
                    }
                    else
                    {
                        poly1 = new PointF[] {new PointF(width-lf,lf2), new PointF(width-lf,height-lf2), new PointF(lf+(height/3),height-lf2), new PointF(lf,(height/2)),
                            new PointF(lf+(height/3),lf2)};
                        poly2 = null;  // '</'
                        textBase = new PointF(lf + (height / 3), (height - fontHeight) * 0.5f);
                    }
                    return;
                // Empty is a hexagon pointed at both ends, which is why CreateImage adds a further
                // 0.30 of the height to its width.
                case OpeningType.Empty:
                    poly1 = new PointF[] { new PointF(lf + (height / 3), height - lf2), new PointF(lf, height / 2), new PointF(lf + (height / 3), lf2), // '<'
                        new PointF(width - lf -(height/3),lf2), new PointF(width-lf, height / 2), new PointF(width - lf -(height/3), height - lf2) }; // '>'
                    poly2 = null;
                    textBase = new PointF(lf + (height / 3), (height - fontHeight) * 0.5f);
                    return;
                // The MemoQ kind is not drawn as a polygon; _DrawImages handles it separately, so
                // nulls come back here.
                default:
                    poly1 = poly2 = null;
                    textBase = new PointF();
                    return;
            }
        }

        /// <summary>
        /// Paints into bitmaps already sized by CreateImage. MemoQ tags get their text once per
        /// bitmap, in the segment-text and selection-text colours. Other kinds get a shape and text
        /// drawn only into _bmp, which CreateImage then also uses as _bmpS.
        /// </summary>
        private void _DrawImages(Font font, EditBoxOptions eoptions)
        {
            int wid = _bmp.Width;
            int height = _bmp.Height;
            float h = font.GetHeight();
            switch (_open)
            {
                case OpeningType.MemoQ:
                    PointF ofs = new PointF(-2.0f, 0); // "{}"
                    using (Graphics g = Graphics.FromImage(_bmp))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                        using (Brush br = new SolidBrush(eoptions.GetColor(EditBoxColors.SegPartText)))
                        {
                            g.DrawString(_text, font, br, ofs);
                        }
                    }
                    using (Graphics g = Graphics.FromImage(_bmpS))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                        using (Brush br = new SolidBrush(eoptions.GetColor(EditBoxColors.SelText)))
                        {
                            g.DrawString(_text, font, br, ofs);
                        }
                    }
                    break;
                default:
                    using (Graphics g = Graphics.FromImage(_bmp))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                        PointF[] poly1, poly2;
                        PointF br;
                        _CalculatePolygon(height, h, wid, _RTL, _open, out poly1, out poly2, out br);
                        // The Special colours replace the normal background, border and text
                        // colours when GetTagText flagged the tag.
                        using (SolidBrush imgBgd = new SolidBrush(eoptions.GetColor((_bSpecial ? EditBoxColors.SpecialITagBackground : EditBoxColors.ITagBackground))))
                        {
                            using (SolidBrush imgBgd2 = new SolidBrush(eoptions.GetColor((_bSpecial ? EditBoxColors.SpecialITagBorder : EditBoxColors.ITagBorder))))
                            {
                                using (SolidBrush imgText = new SolidBrush(eoptions.GetColor((_bSpecial ? EditBoxColors.SpecialITagText : EditBoxColors.ITagText))))
                                {
                                    // The outline is filled first, the tip over it, and the text
                                    // last, so the text stays on top.
                                    g.FillPolygon(imgBgd, poly1);
                                    if (poly2 != null)
                                        g.FillPolygon(imgBgd2, poly2);
                                    g.DrawString(_text, font, imgText, br);
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Scales the font so its line height is a set share of the bitmap height: 90% for MemoQ
        /// tags, 70% for others. l16 is font size per pixel of line height, measured on a size-16
        /// reference font. Example: if that font's height were 20, l16 is 0.8, and a 25-pixel
        /// bitmap gives a MemoQ font size of 25*0.8*0.9 = 18.
        /// </summary>
        private Font _CreateTagFont(int height)
        {
            Font reff = new Font(_fontFace, 16, FontStyle.Regular);
            float l16 = 16f / reff.GetHeight();
            reff.Dispose();
            return (_open == OpeningType.MemoQ) ? new Font(_fontFace, height * l16 * 0.9f, FontStyle.Regular) :
                new Font(_fontFace, height * l16 * 0.7f, FontStyle.Regular);
        }

        /// <summary>
        /// Clears the existing bitmaps and redraws into them, for example with new colours. Does
        /// nothing before CreateImage has run.
        /// </summary>
        public override void ReCreateImage(EditBoxOptions options)
        {
            if ((_bmp != null) && (_bmpS != null))
            {
                // For non-MemoQ tags both bitmaps are the same object, so it is cleared twice
                // before the single redraw.
                using (Graphics g = Graphics.FromImage(_bmp))
                    g.Clear(Color.Transparent);
                using (Graphics g = Graphics.FromImage(_bmpS))
                    g.Clear(Color.Transparent);
                // The font is rebuilt from the stored bitmap height and the _fontFace saved by
                // CreateImage.
                Font font = _CreateTagFont(_bmp.Height);
                _DrawImages(font, options);
                font.Dispose();
            }
        }

        // Returns the total width of _bmp.
        // _bmp and _bmpS are drawn so that selected text can be drawn with a white color.
        public override int CreateImage(Graphics g, string fontFace, int height, bool RTL, EditBoxOptions options)
        {
            // Face and direction are stored for later ReCreateImage calls.
            _fontFace = fontFace;
            _RTL = RTL;
            // Earlier bitmaps are released before new ones of the new size replace them.
            if (_bmp != null)
                _bmp.Dispose();
            if (_bmpS != null)
                _bmpS.Dispose();
            int width;
            using (Font font = _CreateTagFont(height))
            {
                switch (_open)
                {
                    case OpeningType.MemoQ:
                        // Braces around the QIX value, for example QIX 3 gives "{3}". The measured
                        // width is cut to 85% and rounded.
                        _text = String.Format("{{{0}}}", _QIX);
                        _bSpecial = false;
                        width = (int)Math.Round((g.MeasureString(this._text, font)).Width * 0.85f);
                        _bmp = new Bitmap(width, height);
                        _bmpS = new Bitmap(width, height);
                        _DrawImages(font, options);
                        break;
                    default:
                        // The text and the Special flag come from the options, based on the tag
                        // data.
                        _text = options.GetTagText(TagData, out _bSpecial);
                        SizeF sf2 = g.MeasureString(_text, font);
                        // The width is the text width plus 0.55 of the height for the end shapes,
                        // plus 0.30 more for Empty, and is never less than the height. Example:
                        // height 20 and text width 30 give 41 for Open or Close and 47 for Empty.
                        // A text width of 5 gives 16, which is raised to 20.
                        width = Math.Max(height, (int)Math.Round(sf2.Width + height * 0.55f + ((_open == OpeningType.Empty) ? height * 0.30f : 0.0f))); // height/3 for '</' or '<', '/>' or '>',  '/':height/6 for '<', '>'
                        _bmp = new Bitmap(width, height);
                        _DrawImages(font, options);
                        // One bitmap serves both states; only the MemoQ kind has a separate
                        // selected image.
                        _bmpS = _bmp;
                        break;
                }
            }
            return width;
        }
        #endregion

        #region other
        // The only reason for this is that the QIX member is private in the base class;
        // with this new member one can change it in the derived classes.
        public override int QIX 
        { 
            get { return _QIX; }
            set { _QIX = value; }
        }
        #endregion
    }
}
