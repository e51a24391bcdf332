// Stand-in for the outside logging library (Bridarix.Utils.Log): appends timestamped lines to one
// log file per program under the user's local application data.
using System;
using System.IO;

namespace Bridarix.Utils
{
    public static class Log
    {
        private static readonly object sync = new object();
        private static string path;

        public static bool IsInitialized
        {
            get { return path != null; }
        }

        /// <summary>
        /// Opens (creates) the log file &lt;LocalApplicationData&gt;/&lt;appName&gt;/&lt;logName&gt;.log.
        /// </summary>
        public static void Initialize(string appName, string logName)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
            Directory.CreateDirectory(dir);
            lock (sync)
            {
                path = Path.Combine(dir, logName + ".log");
                File.AppendAllText(path, string.Empty);
            }
            WriteVerbose("Log started");
        }

        public static void WriteVerbose(string message)
        {
            write("VERBOSE", message);
        }

        public static void WriteError(string message)
        {
            write("ERROR", message);
        }

        private static void write(string level, string message)
        {
            lock (sync)
            {
                if (path == null)
                    return;
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
            }
        }
    }
}
