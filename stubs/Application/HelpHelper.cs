// Stand-in for the outside help viewer (Bridarix.Utils.HelpHelper): opens a help page with the
// system's default handler (xdg-open off Windows). The pages are looked for in the folder or under
// the URL that $BRIDARIX_HELP_LOCATION names, else in the Help folder beside the program.
using System;
using System.Diagnostics;
using System.IO;
using Bridarix.Utils.Application;

namespace Bridarix.Utils
{
    public static class HelpHelper
    {
        /// <summary>
        /// Opens the page; a failure is reported to the user.
        /// </summary>
        public static void ShowHelp(string topic)
        {
            string location = Environment.GetEnvironmentVariable("BRIDARIX_HELP_LOCATION");
            if (string.IsNullOrEmpty(location))
                location = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Help");
            string page = location.Contains("://") ? location.TrimEnd('/') + "/" + topic : Path.Combine(location, topic);
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    Process.Start(page);
                else
                    Process.Start(new ProcessStartInfo("xdg-open") { Arguments = "\"" + page.Replace("\"", "\\\"") + "\"", UseShellExecute = false });
            }
            catch (Exception ex)
            {
                ExceptionHandler.Instance.ProcessException(new Exception("The help page " + page + " could not be opened.", ex), true);
            }
        }
    }
}
