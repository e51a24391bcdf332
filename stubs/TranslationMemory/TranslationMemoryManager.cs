// Stand-in for the outside TM library (MemoQ.TranslationMemory): the list of resources registered
// on this machine. Each is a folder under one TM root folder: $BRIDARIX_TM_ROOT when set, else
// <application data>/<AppDefines.ClientAppDirName>/TMs. A folder is registered when it holds a
// readable description.txt ("key=value" lines: Name, Guid, SourceLanguage, TargetLanguage,
// AllowReverseLookup (true/false), optional Type (TM/Hunspell) and Url (a remote TM: no local
// folder)); a local TM keeps its entries beside it in entries.tmx (see TranslationMemory).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using MemoQ.Common;
using MemoQ.Common.ResFx;
using MemoQ.TranslationMemory.Common;

namespace MemoQ.TranslationMemory
{
    public class TMGlobalInfoCollection : Collection<TMGlobalInfo>
    {
    }

    public static class TranslationMemoryManager
    {
        internal const string DescriptionFile = "description.txt";

        /// <summary>
        /// The folder that holds one folder per registered TM.
        /// </summary>
        public static string TMRoot
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("BRIDARIX_TM_ROOT");
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDefines.ClientAppDirName), "TMs");
                return root;
            }
        }

        /// <summary>
        /// All registered resources, in folder name order, read anew on each call; empty when the
        /// root does not exist. Folders without a readable description are not registered.
        /// </summary>
        public static TMGlobalInfoCollection getGlobalList()
        {
            TMGlobalInfoCollection list = new TMGlobalInfoCollection();
            if (!System.IO.Directory.Exists(TMRoot))
                return list;
            string[] dirs = System.IO.Directory.GetDirectories(TMRoot);
            Array.Sort(dirs, StringComparer.Ordinal);
            foreach (string dir in dirs)
            {
                try
                {
                    list.Add(ReadDescription(dir));
                }
                catch (Exception ex)
                {
                    Bridarix.Utils.Log.WriteError("Not a TM folder: " + dir + ": " + ex.Message);
                }
            }
            return list;
        }

        /// <summary>
        /// The registered TMs that have a local folder.
        /// </summary>
        public static TMGlobalInfoCollection GetLocalList()
        {
            TMGlobalInfoCollection list = new TMGlobalInfoCollection();
            foreach (TMGlobalInfo info in getGlobalList())
            {
                if (info.Type == ResourceType.TM && !string.IsNullOrEmpty(info.Directory))
                    list.Add(info);
            }
            return list;
        }

        /// <summary>
        /// Reads the description file of a TM folder; throws when it is missing or lacks a name or
        /// a valid guid.
        /// </summary>
        internal static TMGlobalInfo ReadDescription(string dir)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(Path.Combine(dir, DescriptionFile)))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.TrimStart().StartsWith("#"))
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            string name = get(values, "Name");
            if (name.Length == 0)
                throw new InvalidDataException("The TM has no name.");
            string url = get(values, "Url");
            return new TMGlobalInfo
            {
                Guid = new Guid(get(values, "Guid")),
                Name = name,
                Url = url,
                Directory = url.Length == 0 ? Path.GetFullPath(dir) : "",
                LanguagePair = new LanguagePair(new TMLanguage(get(values, "SourceLanguage")), new TMLanguage(get(values, "TargetLanguage"))),
                AllowReverseLookup = string.Equals(get(values, "AllowReverseLookup"), "true", StringComparison.OrdinalIgnoreCase),
                Type = string.Equals(get(values, "Type"), "Hunspell", StringComparison.OrdinalIgnoreCase) ? ResourceType.Hunspell : ResourceType.TM
            };
        }

        private static string get(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : "";
        }
    }
}
