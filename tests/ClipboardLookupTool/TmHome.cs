using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClipboardLookupTool;
using Xunit;

namespace Tests.LookupTool
{
    [CollectionDefinition("ClipboardLookupTool", DisableParallelization = true)]
    public class LookupToolCollection
    {
    }

    /// <summary>
    /// A temporary user home for the clipboard lookup tool: settings and the TM root (the default
    /// one, under the application data) in a temp folder, set before the settings are first read.
    /// </summary>
    internal static class TmHome
    {
        public static readonly string Config;
        public static readonly string TMRoot;

        static TmHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "lookuptests-" + Guid.NewGuid().ToString("N"));
            Config = Path.Combine(home, "config");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Environment.SetEnvironmentVariable("BRIDARIX_TM_ROOT", null);
            TMRoot = Path.Combine(Config, "Bridarix", "TMs");
        }

        /// <summary>
        /// No TMs; a settings file with the given elements (inside TMSearchToolSettings), read anew
        /// on next use.
        /// </summary>
        public static void Reset(string settingsXml)
        {
            if (Directory.Exists(TMRoot))
                Directory.Delete(TMRoot, true);
            Directory.CreateDirectory(TMRoot);
            File.WriteAllText(Path.Combine(Config, "Bridarix", "Preferences-TMSearchTool.xml"), "<TMSearchToolSettings>" + settingsXml + "</TMSearchToolSettings>");
            Reload();
        }

        /// <summary>
        /// The settings are read from the file again on next use.
        /// </summary>
        public static void Reload()
        {
            typeof(TMSearchToolSettings).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public static string Checked(params int[] ids)
        {
            return "<CheckedTMs>" + string.Concat(ids.Select(i => "<guid>" + Id(i) + "</guid>")) + "</CheckedTMs>";
        }

        public static Guid Id(int i)
        {
            return new Guid(i, 0, 0, new byte[8]);
        }

        /// <summary>
        /// A TM folder; entries are source/target pairs; entries null writes a broken entries file.
        /// </summary>
        public static void AddTM(int id, string name, string src, string trg, bool reverse, params string[] entries)
        {
            string dir = Path.Combine(TMRoot, "tm" + id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "description.txt"), "Name=" + name + "\nGuid=" + Id(id) + "\nSourceLanguage=" + src + "\nTargetLanguage=" + trg + "\nAllowReverseLookup=" + reverse);
            string tus = entries == null ? "<tu>" : string.Concat(Enumerable.Range(0, entries.Length / 2).Select(i =>
                "<tu><tuv xml:lang='" + src + "'><seg>" + entries[2 * i] + "</seg></tuv><tuv xml:lang='" + trg + "'><seg>" + entries[2 * i + 1] + "</seg></tuv></tu>"));
            File.WriteAllText(Path.Combine(dir, "entries.tmx"), "<tmx version='1.4'><header srclang='" + src + "'/><body>" + tus + "</body></tmx>");
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Runs the action while a modal loop runs: a timer hands it the open forms whose type is
        /// named typeName (the first tick that finds one).
        /// </summary>
        public static Timer WhenOpen(string typeName, Action<Form> action)
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName && f.Visible);
                if (form == null)
                    return;
                timer.Stop();
                action(form);
            };
            timer.Start();
            return timer;
        }
    }
}
