// Stand-in for the outside user settings (MemoQ.Controls.Application.UserSettings): the user's
// application preferences, kept as XML in Preferences-UserApplicationData.xml in the settings folder
// (<application data>/<AppDefines.ClientAppDirName>).
using System;
using System.IO;
using Bridarix.Utils;
using MemoQ.Common;

namespace MemoQ.Controls.Application.UserSettings
{
    public class UserApplicationData
    {
        private static UserApplicationData instance;

        /// <summary>
        /// Read from the file on first use; defaults when there is none or it is broken.
        /// </summary>
        public static UserApplicationData Instance
        {
            get
            {
                if (instance == null)
                {
                    string path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDefines.ClientAppDirName), "Preferences-UserApplicationData.xml");
                    instance = SerializationHelper.DeserializeXMLFallbackToDefaultOnError<UserApplicationData>(path, true) ?? new UserApplicationData();
                }
                return instance;
            }
        }

        /// <summary>
        /// The culture name of the user interface language (e.g. "de"); empty when the user chose
        /// none.
        /// </summary>
        public string CurrentUILanguage { get; set; } = "";
    }
}
