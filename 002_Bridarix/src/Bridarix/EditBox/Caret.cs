using System;
using System.Drawing;

namespace Bridarix.EditBox
{
    /// <summary>
    /// The edit box's caret over the system caret: a thin bar the height of a line, or a grey one
    /// while something is dragged over the box. The system caret belongs to one window at a time,
    /// so Kill gives it up when the box loses focus.
    /// </summary>
    public class Caret : IDisposable
    {
        private const int Width = 2;

        /// <summary>
        /// The bitmap handle CreateCaret takes for a grey caret.
        /// </summary>
        private static readonly IntPtr GreyCaret = new IntPtr(1);

        private IntPtr _hwnd;
        private int _height;
        private int _x;
        private int _y;

        public Caret()
        {
        }

        /// <summary>
        /// True while this box holds the system caret.
        /// </summary>
        public bool On { get; private set; }

        public void Create(IntPtr hwnd, int height)
        {
            _Create(hwnd, height, IntPtr.Zero);
        }

        public void CreateDND(IntPtr hwnd, int height)
        {
            _Create(hwnd, height, GreyCaret);
        }

        public void SetPos(int x, int y)
        {
            _x = x;
            _y = y;
            if (On)
                Win32Caret.SetCaretPos(x, y);
        }

        public void GetPos(out int x, out int y)
        {
            x = _x;
            y = _y;
        }

        public void Show()
        {
            if (On)
                Win32Caret.ShowCaret(_hwnd);
        }

        public void Hide()
        {
            if (On)
                Win32Caret.HideCaret(_hwnd);
        }

        public void Kill()
        {
            if (!On)
                return;
            Win32Caret.DestroyCaret();
            On = false;
        }

        /// <summary>
        /// Where the caret is drawn, in client coordinates.
        /// </summary>
        public Rectangle Rectangle()
        {
            return new Rectangle(_x, _y, Width, _height);
        }

        public void Dispose()
        {
            Kill();
        }

        private void _Create(IntPtr hwnd, int height, IntPtr bitmap)
        {
            Kill();
            _hwnd = hwnd;
            _height = height;
            On = Win32Caret.CreateCaret(hwnd, bitmap, Width, height);
            if (On)
                Win32Caret.SetCaretPos(_x, _y);
        }
    }
}
