/*
 * A key combination with an optional character and a testOnly flag. The shorter constructors set
 * the character to '\0' and testOnly to false.
 */
using System.Windows.Forms;

namespace Bridarix.EditBox
{
    internal struct chord
    {
        public bool testOnly;
        public Keys keys;
        public char c;

        public chord(Keys keys_)
        {
            keys = keys_;
            c = '\0';
            testOnly = false;
        }

        public chord(Keys keys_, char c_)
        {
            keys = keys_;
            c = c_;
            testOnly = false;
        }

        public chord(Keys keys_, char c_, bool t_)
        {
            keys = keys_;
            c = c_;
            testOnly = t_;
        }
    }
}
