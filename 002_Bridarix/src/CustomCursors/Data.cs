/*
 * Builds and holds custom mouse cursors in one shared instance: an invisible cursor, a
 * horizontally mirrored arrow, per-category I-beam cursors labeled with text in a highlight color,
 * and per-position cursors that pair a black I-beam with a tag image. Each custom cursor is drawn
 * into a Bitmap, turned into GDI bitmaps, and passed to CreateIconIndirect with the I-beam or
 * arrow hotspot moved to fit the layout. Categories are registered through AddCursorMode and then
 * looked up by index, with the plain I-beam as fallback. Tag cursors are cached by position until
 * ClearCache frees them.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Bridarix.EditBox;

#endregion

namespace CustomCursors
{
	public class Data
	{
		#region Singleton
		/// <summary>
		/// Created lazily by Instance; the private constructor keeps every other caller from making
		/// a second copy.
		/// </summary>
		private static Data instance = null;
		public static Data Instance
		{
			get
			{
				if (instance == null)
					instance = new Data();
				return instance;
			}
		}

		/// <summary>
		/// Builds the two fixed cursors first, then the empty mode and tag-cursor maps that
		/// AddCursorMode and TagCursor fill later.
		/// </summary>
		private Data()
		{
			_CreateSelCursor();
			createInvisibleCursor();
            this.CursorModes = new Dictionary<int, CursorMode>();
            tagCursors = new Dictionary<int, Cursor>();
		}
		#endregion

        private void createInvisibleCursor()
        {
            using (Bitmap andImage = new Bitmap(IBeamSize.Width, IBeamSize.Height))
            {
                using (Bitmap combinedImage = new Bitmap(IBeamSize.Width, IBeamSize.Height))
                {
                    // The only drawn pixel sits at the I-beam hotspot; all others stay fully
                    // transparent.
                    combinedImage.SetPixel(Cursors.IBeam.HotSpot.X, Cursors.IBeam.HotSpot.Y, Color.Black);
                    using (Graphics grfx = Graphics.FromImage(andImage))
                    {
                        ColorMatrix clrMatrix = new ColorMatrix();
                        // Scaling alpha by 0.01 makes that black pixel almost fully transparent
                        // when it is copied onto andImage, so the cursor shows essentially
                        // nothing.
                        clrMatrix.Matrix33 = 0.01f;
                        ImageAttributes attributes = new ImageAttributes();
                        attributes.SetColorMatrix(clrMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                        grfx.DrawImage(combinedImage, new Rectangle(0, 0, andImage.Width, andImage.Height), 0, 0, combinedImage.Width,
                                       combinedImage.Height, GraphicsUnit.Pixel, attributes);
                        attributes.Dispose();
                    }
                    User32.IconInfo tmp = new User32.IconInfo();
                    tmp.fIcon = false;
                    tmp.hbmColor = andImage.GetHbitmap();
                    tmp.hbmMask = andImage.GetHbitmap();
                    // Keeping the I-beam hotspot makes clicks land at the same point as with the
                    // normal text cursor.
                    tmp.xHotspot = Cursors.IBeam.HotSpot.X;
                    tmp.yHotspot = Cursors.IBeam.HotSpot.Y;
                    IntPtr icon = User32.CreateIconIndirect(ref tmp);
                    InvisibleCursor = new Cursor(icon);
                    // The GDI bitmaps from GetHbitmap are freed here once the icon has been built
                    // from them.
                    Gdi32.DeleteObject(tmp.hbmColor);
                    Gdi32.DeleteObject(tmp.hbmMask);
                }
            }
        }

        public Cursor InvisibleCursor;

		private void _CreateSelCursor()
		{
			using(Bitmap flippedImage = new Bitmap(ArrowSize.Width, ArrowSize.Height))
			{
				using(Graphics graph = Graphics.FromImage(flippedImage))
				{
					// flipped
					Rectangle rect = new Rectangle(new Point(0, 0), ArrowSize);
					// The system arrow is drawn at its native size, then mirrored so it points to
					// the right.
					Cursors.Arrow.Draw(graph, rect);

					flippedImage.RotateFlip(RotateFlipType.RotateNoneFlipX);

					IntPtr intPtr = flippedImage.GetHicon();

					User32.IconInfo info = new User32.IconInfo();
					// GetIconInfo yields the color and mask bitmaps of the mirrored icon, which
					// are reused to build a cursor rather than an icon.
					User32.GetIconInfo(intPtr, ref info);
					// The hotspot X is mirrored with the image: for a 32-pixel-wide arrow with
					// hotspot X 1 it becomes 31, while Y is unchanged.
					info.xHotspot = ArrowSize.Width - Cursors.Arrow.HotSpot.X;
					info.yHotspot = Cursors.Arrow.HotSpot.Y;
					info.fIcon = false;
					// The temporary icon from GetHicon is destroyed once its bitmaps are in info;
					// those bitmaps are deleted after the cursor is made.
					User32.DestroyIcon(intPtr);
					intPtr = User32.CreateIconIndirect(ref info);
					SelCursor = new Cursor(intPtr);
					Gdi32.DeleteObject(info.hbmColor);
					Gdi32.DeleteObject(info.hbmMask);
				}
			}
		}

        public Cursor SelCursor;

        // Mono reports 0x0 for the standard cursors; the system cursor size stands in then.
        private static Size IBeamSize { get { return Cursors.IBeam.Size.IsEmpty ? SystemInformation.CursorSize : Cursors.IBeam.Size; } }
        private static Size ArrowSize { get { return Cursors.Arrow.Size.IsEmpty ? SystemInformation.CursorSize : Cursors.Arrow.Size; } }

        private Dictionary<int, CursorMode> CursorModes {get; set;}
        
        /// <summary>
        /// Steps to the next index and wraps to 0 after Count - 1, so with Count 3 the value 2
        /// gives 0. Indices line up with categories only if these were registered as 0 to Count -
        /// 1.
        /// </summary>
        public int NextMarkMode(int m)
        {
            ++m;
            if (m == CursorModes.Count)
                m = 0;
            return m;

        }
        /// <summary>
        /// Mirror of NextMarkMode: 0 wraps to Count - 1, so with Count 3 it gives 2.
        /// </summary>
        public int PrevMarkMode(int m)
        {
            --m;
            if (m == -1)
                m = CursorModes.Count - 1;
            return m;
        }
       
        /// <summary>
        /// Unknown indices fall back to the standard I-beam.
        /// </summary>
        public Cursor HLCursor(int ix)
        {
            if (CursorModes != null)
                if (CursorModes.ContainsKey(ix))
                    return CursorModes[ix].Cursor;
            return Cursors.IBeam;
        }

        /// <summary>
        /// Returns 0 for indices that were never registered.
        /// </summary>
        public int HLType(int ix)
        {
            if (CursorModes != null)
                if (CursorModes.ContainsKey(ix))
                    return CursorModes[ix].Type;
            return 0;
        }


        /// <summary>
        /// The first registration of a category wins; later calls with the same category are
        /// ignored, so its cursor is built once.
        /// </summary>
        public void AddCursorMode(int category, int type, string text, IAppearanceOptions ao)
        {
            if (!Instance.CursorModes.ContainsKey(category))
                Instance.CursorModes[category] = new CursorMode(type, text, ao);
        }


        /// <summary>
        /// Pairs a type code with the cursor built for it; only types 7 to 10 get a labeled cursor
        /// in their highlight color, and any other type keeps the plain I-beam.
        /// </summary>
        class CursorMode
        {
            internal int Type { get; set; }

            private string Text { get; set; }

            internal CursorMode(int type, string text, IAppearanceOptions options)
            {
                Type = type;
                Text = text;
                Cursor = Cursors.IBeam;

                switch (type)
                {
                    case 9:
                        Cursor = createNamedCursor(text, options.GetColor(EditBoxColors.Highlight9));
                        break;
                    case 8:
                        Cursor = createNamedCursor(text, options.GetColor(EditBoxColors.Highlight8));
                        break;
                    case 7:
                        Cursor = createNamedCursor(text, options.GetColor(EditBoxColors.Highlight7));
                        break;
                    case 10:
                        Cursor = createNamedCursor(text, options.GetColor(EditBoxColors.Highlight10));
                        break;
                    default:
                        Cursor = Cursors.IBeam;
                        break;
                }
            }


            /// <summary>
            /// Draws the I-beam recolored to the given color, with a white label box holding name
            /// above and to its right, then builds a cursor whose hotspot stays on the I-beam.
            /// </summary>
            private Cursor createNamedCursor(string name, Color color)
            {
                const int tagOffsetX = -10;
                const int tagOffsetY = -5;
                // The color keeps its hue, is forced to saturation 0.9, and its GetBrightness
                // value is used as the HSV value.
                color = colorFromHSV(color.GetHue(), 0.9, color.GetBrightness());
                float fontSize;

                Size size;
                // A 1x1 bitmap supplies a Graphics only to read DpiX and measure the label.
                using (Bitmap tmpbmp = new Bitmap(1, 1))
                {
                    using (Graphics graph = Graphics.FromImage(tmpbmp))
                    {
                        // Font size in points is 40% of the I-beam height: a 32-pixel I-beam at 96
                        // DPI gives 32*72/96*0.4 = 9.6 pt.
                        fontSize = (IBeamSize.Height * 72 / graph.DpiX) * 0.4f;
                        using (var f2 = new Font("Tahoma", fontSize))
                        {
                            size = Size.Round(graph.MeasureString(name, f2));
                        }
                    }
                }

                // Width is I-beam width minus 10 plus label width plus 2, and height is label
                // height minus 5 plus I-beam height. A 32x32 I-beam and a 50x15 label give 74x42,
                // so the label overlaps the I-beam by 10 pixels across and 5 down.
                using (Bitmap combinedImage = new Bitmap(IBeamSize.Width + tagOffsetX + size.Width + 2, size.Height + tagOffsetY + IBeamSize.Height))
                {
                    using (Graphics grfx = Graphics.FromImage(combinedImage))
                    {
                        using (var f2 = new Font("Tahoma", fontSize))
                        {
                            Rectangle tagRect = new Rectangle(IBeamSize.Width + tagOffsetX, 0, size.Width + 1, size.Height);
                            Rectangle iBeamRect = new Rectangle(0, tagRect.Height + tagOffsetY, IBeamSize.Width, IBeamSize.Height);

                            Cursors.IBeam.Draw(grfx, iBeamRect);
                            // Every pixel the I-beam drew with nonzero alpha becomes the fully
                            // opaque target color; this runs before the label so the label box
                            // stays on top.
                            for (int x2 = iBeamRect.Left; x2 < iBeamRect.Left + iBeamRect.Width; ++x2)
                            {
                                for (int y2 = iBeamRect.Top; y2 < iBeamRect.Top + iBeamRect.Height; ++y2)
                                {
                                    if (combinedImage.GetPixel(x2, y2).A != 0)
                                    {
                                        combinedImage.SetPixel(x2, y2, Color.FromArgb(255, color));
                                    }
                                }
                            }
                            using (var b = new SolidBrush(Color.FromArgb(232, Color.White)))
                            {
                                using (var b2 = new SolidBrush(color))
                                {
                                    using (var p = new Pen(Color.Black, 1.0f))
                                    {
                                        // Fill, text, then border: the border is drawn last so the
                                        // text never covers it.
                                        grfx.FillRectangle(b, tagRect);
                                        grfx.DrawString(name, f2, b2, new RectangleF(tagRect.Location, tagRect.Size));
                                        grfx.DrawRectangle(p, tagRect);
                                    }
                                }
                            }
                        }

                    }

                    User32.IconInfo tmp = new User32.IconInfo();
                    tmp.fIcon = false;
                    tmp.hbmColor = combinedImage.GetHbitmap();
                    tmp.hbmMask = combinedImage.GetHbitmap();
                    tmp.xHotspot = Cursors.IBeam.HotSpot.X;
                    // The hotspot moves down by the label height minus 5, which is where the top
                    // of the I-beam sits in this image.
                    tmp.yHotspot = Cursors.IBeam.HotSpot.Y + size.Height + tagOffsetY;
                    IntPtr icon = User32.CreateIconIndirect(ref tmp);
                    Cursor res = new Cursor(icon);
                    Gdi32.DeleteObject(tmp.hbmColor);
                    Gdi32.DeleteObject(tmp.hbmMask);
                    return res;
                }
            }

            /// <summary>
            /// HSV-to-RGB conversion with hue in degrees and saturation and value from 0 to 1; % 6
            /// folds a hue of exactly 360 back to sector 0. For hue 120, saturation 0.9 and value
            /// 0.5, v is 128 and p and t are 13, so sector 2 returns (13, 128, 13).
            /// </summary>
            static Color colorFromHSV(double hue, double saturation, double value)
            {
                int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
                double f = hue / 60 - Math.Floor(hue / 60);

                value = value * 255;
                int v = Convert.ToInt32(value);
                int p = Convert.ToInt32(value * (1 - saturation));
                int q = Convert.ToInt32(value * (1 - f * saturation));
                int t = Convert.ToInt32(value * (1 - (1 - f) * saturation));

                if (hi == 0)
                    return Color.FromArgb(255, v, t, p);
                else if (hi == 1)
                    return Color.FromArgb(255, q, v, p);
                else if (hi == 2)
                    return Color.FromArgb(255, p, v, t);
                else if (hi == 3)
                    return Color.FromArgb(255, p, q, v);
                else if (hi == 4)
                    return Color.FromArgb(255, t, p, v);
                else
                    return Color.FromArgb(255, v, p, q);
            }

            internal Cursor Cursor { get; set; }
        }
        

        /// <summary>
        /// Tag cursors are keyed by position only, so a different tag at a cached position gets the
        /// cursor built for the first one.
        /// </summary>
        private Dictionary<int,Cursor> tagCursors;

        /// <summary>
        /// Destroys and forgets every cached tag cursor so that TagCursor rebuilds them on the next
        /// request.
        /// </summary>
        internal void ClearCache()
        {
            foreach (var c in tagCursors.Values)
            {
                // The cursor does not own the icon it was made from.
                User32.DestroyIcon(c.Handle);
                c.Dispose();
            }
            tagCursors.Clear();
        }

        /// <summary>
        /// Returns the cached cursor for pos if present; otherwise builds a black I-beam with the
        /// tag image drawn above and to its right at 4/5 size and 90% alpha, and caches it.
        /// </summary>
        internal Cursor TagCursor(EbTag tag, int pos)
        {
            if (tagCursors.ContainsKey(pos))
                return tagCursors[pos];

            const int tagOffsetX = -10;
            const int tagOffsetY = -5;
            const int numC = 4;
            const int denC = 5;
            const float factor = 0.9f;
            Color color = Color.Black;

            using (Bitmap combinedImage = new Bitmap(IBeamSize.Width + tagOffsetX + tag.Image.Width + 2, tag.Image.Height + tagOffsetY + IBeamSize.Height))
            {
                using (Graphics grfx = Graphics.FromImage(combinedImage))
                {
                    // The tag is scaled to 4/5, so a 20x15 image takes a 17x12 rectangle, while
                    // the bitmap is sized for the unscaled image.
                    Rectangle tagRect = new Rectangle(IBeamSize.Width + tagOffsetX, 0, tag.Image.Width * numC / denC + 1, tag.Image.Height * numC / denC);
                    Rectangle iBeamRect = new Rectangle(0, tagRect.Height + tagOffsetY, IBeamSize.Width, IBeamSize.Height);

                    Cursors.IBeam.Draw(grfx, iBeamRect);
                    for (int x2 = iBeamRect.Left; x2 < iBeamRect.Left + iBeamRect.Width; ++x2)
                    {
                        for (int y2 = iBeamRect.Top; y2 < iBeamRect.Top + iBeamRect.Height; ++y2)
                        {
                            if (combinedImage.GetPixel(x2, y2).A != 0)
                            {
                                combinedImage.SetPixel(x2, y2, Color.FromArgb(255, color));
                            }
                        }
                    }

                    ColorMatrix clrMatrix = new ColorMatrix();
                    // Scales the alpha of the tag image by 0.9 so it is slightly see-through over
                    // the I-beam.
                    clrMatrix.Matrix33 = factor;
                    ImageAttributes attributes = new ImageAttributes();
                    attributes.SetColorMatrix(clrMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                    grfx.DrawImage(tag.Image, tagRect, 0, 0, tag.Image.Width, tag.Image.Height, GraphicsUnit.Pixel, attributes);
                    attributes.Dispose();
                }
                User32.IconInfo tmp = new User32.IconInfo();
                tmp.fIcon = false;
                tmp.hbmColor = combinedImage.GetHbitmap();
                tmp.hbmMask = combinedImage.GetHbitmap();
                tmp.xHotspot = Cursors.IBeam.HotSpot.X;
                // The hotspot follows the I-beam, whose top lies at the scaled tag height minus 5.
                tmp.yHotspot = Cursors.IBeam.HotSpot.Y + tag.Image.Height * numC / denC + tagOffsetY;
                IntPtr icon = User32.CreateIconIndirect(ref tmp);
                Cursor res = new Cursor(icon);
                Gdi32.DeleteObject(tmp.hbmColor);
                Gdi32.DeleteObject(tmp.hbmMask);
                // The cursor is cached before it is returned, and the entry stays until
                // ClearCache.
                tagCursors[pos] = res;
                return res;

            }

        }


    }
}
