// Stand-in for the outside application exception handler (Bridarix.Utils.Application): logs the
// exception and, when asked, shows it to the user.
using System;
using System.Windows.Forms;

namespace Bridarix.Utils.Application
{
    public class ExceptionHandler
    {
        public static readonly ExceptionHandler Instance = new ExceptionHandler();

        public void ProcessException(Exception ex, bool showToUser = true)
        {
            Log.WriteError(ex.ToString());
            if (showToUser)
                MessageBox.Show(ex.Message + (ex.InnerException != null ? "\n" + ex.InnerException.Message : ""), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
