// Stand-in for the outside control localizer (MemoQ.Controls): sets the texts of a control and of
// all controls inside it from the program's string table (MemoQResourceManager). The key of a
// control is "<full type name of the localized control>.<control name>", of the control itself
// "<full type name>"; a control without an entry keeps its designer text.
using System.Reflection;
using System.Windows.Forms;
using MemoQ.Common;

namespace MemoQ.Controls
{
    public class ControlLocalizer
    {
        public static readonly ControlLocalizer Instance = new ControlLocalizer();

        public void SetAllTexts(Assembly assembly, Control control)
        {
            string prefix = control.GetType().FullName;
            setText(control, prefix);
            setChildTexts(control, prefix);
        }

        private static void setChildTexts(Control parent, string prefix)
        {
            foreach (Control child in parent.Controls)
            {
                if (!string.IsNullOrEmpty(child.Name))
                    setText(child, prefix + "." + child.Name);
                setChildTexts(child, prefix);
            }
        }

        private static void setText(Control control, string key)
        {
            string text = MemoQResourceManager.Instance.GetString(key);
            if (text != null)
                control.Text = text;
        }
    }
}
