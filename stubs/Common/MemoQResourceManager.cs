// Stand-in for the outside string resource manager (MemoQ.Common): reads the program's plain string
// table, Strings.txt beside the program (and Strings.<culture>.txt over it for the UI culture).
// One "key=value" a line; "#" starts a comment; "\n" in a value is a line break.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MemoQ.Common
{
    public class MemoQResourceManager
    {
        private static MemoQResourceManager instance;
        private readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

        public static MemoQResourceManager Instance
        {
            get { return instance ?? (instance = new MemoQResourceManager()); }
        }

        /// <summary>
        /// The string for the key in the current UI culture, else in the neutral table; null when
        /// neither holds it.
        /// </summary>
        public string GetString(string key)
        {
            string value;
            CultureInfo culture = CultureInfo.CurrentUICulture;
            foreach (string name in new[] { culture.Name, culture.TwoLetterISOLanguageName, "" })
            {
                if (table(name).TryGetValue(key, out value))
                    return value;
            }
            return null;
        }

        private Dictionary<string, string> table(string cultureName)
        {
            lock (tables)
            {
                Dictionary<string, string> t;
                if (tables.TryGetValue(cultureName, out t))
                    return t;
                t = new Dictionary<string, string>();
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cultureName.Length == 0 ? "Strings.txt" : "Strings." + cultureName + ".txt");
                if (File.Exists(file))
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        int eq = line.IndexOf('=');
                        if (line.TrimStart().StartsWith("#") || eq <= 0)
                            continue;
                        t[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Replace("\\n", "\n");
                    }
                }
                tables[cultureName] = t;
                return t;
            }
        }
    }
}
