// Stand-in for the outside serialization helper (Bridarix.Utils.SerializationHelper): writes and
// reads objects as XML files with XmlSerializer. Backslashes in a path are taken as folder
// separators on every system.
using System;
using System.IO;
using System.Xml.Serialization;

namespace Bridarix.Utils
{
    public static class SerializationHelper
    {
        /// <summary>
        /// Writes the object to the file, creating its folder; throws on failure.
        /// </summary>
        public static void SerializeXML<T>(T obj, string path)
        {
            path = localPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (StreamWriter writer = new StreamWriter(path))
                serializer.Serialize(writer, obj);
        }

        /// <summary>
        /// Reads the object from the file; default(T) when the file is missing or cannot be read.
        /// </summary>
        /// <param name="logError">Whether a file that cannot be read is logged.</param>
        public static T DeserializeXMLFallbackToDefaultOnError<T>(string path, bool logError)
        {
            path = localPath(path);
            if (!File.Exists(path))
                return default(T);
            try
            {
                using (StreamReader reader = new StreamReader(path))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (Exception ex)
            {
                if (logError)
                    Log.WriteError("Could not read " + path + ", defaults are used: " + ex);
                return default(T);
            }
        }

        private static string localPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
