using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace bmLiveSync
{
    /// <summary>
    /// Local state kept in the blive folder, stored as JSON, and path helpers.
    /// </summary>
    static class Util
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern int GetLongPathName(string path, StringBuilder longPath, int longPathLength);

        /// <summary>
        /// The blive folder under the user's application data, made if missing.
        /// </summary>
        public static string BLiveFolder
        {
            get
            {
                string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
                return Directory.CreateDirectory(Path.Combine(appdata, "blive")).FullName;
            }
        }

        public static T ReadJson<T>(string name)
        {
            string file = Path.Combine(BLiveFolder, name);
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : default(T);
        }

        public static void SaveJson(string name, object value)
        {
            File.WriteAllText(Path.Combine(BLiveFolder, name), JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Lowercased local folder path to the id of the project it is synced with.
        /// </summary>
        public static Dictionary<string, string> ReadDirProjTable()
        {
            return ReadJson<Dictionary<string, string>>("dirproj") ?? new Dictionary<string, string>();
        }

        public static void SaveDirProjTable(Dictionary<string, string> table)
        {
            SaveJson("dirproj", table);
        }

        /// <summary>
        /// The synced state of one local folder; name is Base64, so its '/' is replaced to give a
        /// valid file name.
        /// </summary>
        public static Dictionary<string, FileEntry> ReadMasterFSTable(string name)
        {
            return ReadJson<Dictionary<string, FileEntry>>(name.Replace('/', '_')) ?? new Dictionary<string, FileEntry>();
        }

        public static void SaveMasterFSTable(string name, Dictionary<string, FileEntry> table)
        {
            SaveJson(name.Replace('/', '_'), table);
        }

        /// <summary>
        /// The full path as the file system spells it, or the path unchanged where it does not
        /// exist.
        /// </summary>
        public static string GetLongPathName(string path)
        {
            if (path == null)
            {
                return null;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                StringBuilder longPath = new StringBuilder(32767);
                return GetLongPathName(path, longPath, longPath.Capacity) > 0 ? longPath.ToString() : path;
            }
            string full = Path.GetFullPath(path);
            string result = Path.GetPathRoot(full);
            foreach (string part in full.Substring(result.Length).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                string exact = Path.Combine(result, part);
                string match = File.Exists(exact) || Directory.Exists(exact) ? exact
                    : Directory.Exists(result) ? Directory.EnumerateFileSystemEntries(result).FirstOrDefault(e => Path.GetFileName(e).Equals(part, StringComparison.OrdinalIgnoreCase)) : null;
                if (match == null)
                {
                    return path;
                }
                result = match;
            }
            return result;
        }
    }
}
