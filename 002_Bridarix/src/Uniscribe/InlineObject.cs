/*
 * Abstract base for objects embedded in text at a position, each standing in the text as the
 * object replacement character U+FFFC. Subclasses supply two bitmaps, built by CreateImage and
 * redrawn by ReCreateImage. They also supply a clone, a disposal and a text form, URDisplayText;
 * Dispose is abstract here rather than an IDisposable implementation.
 */
using System;
using System.Drawing;

namespace Uniscribe
{
    using Bridarix.EditBox;

    [Serializable]
    public abstract class InlineObject :ICloneable
    {
        /// <summary>
        /// Character written into the text where an inline object stands.
        /// </summary>
        public const char PlaceHolder = (char)0xfffc;

        #region Abstract members

        public abstract int Pos
        {
            get;
            set;
        }
        public abstract Bitmap Image
        {
            get;
        }
        public abstract Bitmap ImageS
        {
            get;
        }
        public abstract int QIX
        {
            get;
            set;
        }
        public abstract bool Numbered
        {
            get;
        }
        public abstract int CreateImage(Graphics g,
                                        string fontFace,
                                        int height,
                                        bool RTL,
                                        EditBoxOptions options);
        public abstract void ReCreateImage(EditBoxOptions options);

        public abstract object Clone();

        public abstract void Dispose();

        public abstract string URDisplayText
        {
            get;
        }

        #endregion
    }

}
