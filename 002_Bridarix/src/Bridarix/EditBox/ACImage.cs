/*
 * Represents an icon as a square inline picture in edited text. CreateImage replaces two 32-bit
 * ARGB bitmaps with new ones whose sides equal the line height, then draws the icon into both,
 * inset by a margin. ReCreateImage redraws into the existing bitmaps and does nothing until
 * CreateImage has made them. Clone copies only the icon reference and the position, so a clone has
 * no bitmaps until its own CreateImage call.
 */
using System;
using System.Drawing;

namespace Bridarix.EditBox
{
    [Serializable]
    public class ACImage : Uniscribe.InlineObject
    {
        /// <summary>
        /// Pixels left free on each side of the icon inside the bitmap.
        /// </summary>
        const int margin = 3;

        bool _disposed = false;

        Icon _icon;
        Bitmap _bmp;
        Bitmap _bmpS;

        int _pos;

        /// <summary>
        /// Used only by Clone, which fills the fields through an object initializer.
        /// </summary>
        private ACImage()
        {
        }

        public ACImage(int pos, Icon icon)
        {
            _icon = icon;

            _pos = pos;
        }

        ~ACImage()
        {
            dispose(false);
        }

        public override void Dispose()
        {
            dispose(true);
        }
        /// <summary>
        /// The _disposed flag makes repeated calls do nothing. The bitmaps are released only on the
        /// explicit Dispose path, while the finalizer path only sets the flag. The icon is never
        /// disposed here, and a clone shares the same icon reference.
        /// </summary>
        protected virtual void dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                if (_bmp != null)
                    _bmp.Dispose();
                if (_bmpS != null)
                    _bmpS.Dispose();

                GC.SuppressFinalize(this);
            }

            _disposed = true;
        }
        /// <summary>
        /// Always reads 0 and ignores writes.
        /// </summary>
        public override int QIX
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        public override object Clone()
        {
            return new ACImage() { _icon = this._icon, _pos = this._pos };
        }
        #region Support

        public override int Pos
        {
            get
            {
                return _pos;
            }
            set
            {
                _pos = value;
            }
        }
        public override Bitmap Image
        {
            get
            {
                return _bmp;
            }
        }
        public override Bitmap ImageS
        {
            get
            {
                return _bmpS;
            }
        }
        public override bool Numbered
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Requires both bitmaps to exist. Both get the same icon rectangle. For height 20: w = h =
        /// max(4, 20 - 6) = 14, and x = (20 - 14) / 2 = 3. With a null icon, the bitmaps are left
        /// as created.
        /// </summary>
        void _DrawImages()
        {
            // The floor of 4 keeps tiny lines drawable. For height 8: 8 - 6 = 2 is raised to 4,
            // and the offset becomes (8 - 4) / 2 = 2.
            int w = Math.Max(4, _bmp.Width - 2 * margin);
            int h = Math.Max(4, _bmp.Height - 2 * margin);

            int x = (_bmp.Width - w) / 2;
            int y = (_bmp.Width - h) / 2;

            if (_icon != null)
            {
                using (var g = Graphics.FromImage(_bmp))
                {
                    g.DrawIcon(_icon, new Rectangle(x, y, w, h));
                }

                using (var g = Graphics.FromImage(_bmpS))
                {
                    g.DrawIcon(_icon, new Rectangle(x, y, w, h));
                }
            }
        }
        public override void ReCreateImage(EditBoxOptions options)
        {
            if (_bmp != null && _bmpS != null)
            {
                _DrawImages();
            }
        }
        /// <summary>
        /// The old bitmaps are disposed before being replaced, so each call can resize the picture.
        /// The returned layout width is 1.5 times the square side, using integer arithmetic. For
        /// example, height 16 gives 24, and height 15 gives 22.
        /// </summary>
        public override int CreateImage(Graphics g,
                                        string fontFace,
                                        int height,
                                        bool RTL,
                                        EditBoxOptions options)
        {
            if (_bmp != null)
                _bmp.Dispose();
            if (_bmpS != null)
                _bmpS.Dispose();

            int w = height;

            _bmp = new Bitmap(w, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            _bmpS = new Bitmap(w, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            _DrawImages();

            int lw = w * 3 / 2;

            return lw;
        }
        /// <summary>
        /// The object is shown as a single asterisk wherever display text is used instead of the
        /// picture.
        /// </summary>
        public override string URDisplayText
        {
            get
            {
                return "*";
            }
        }

        #endregion
    }
}
