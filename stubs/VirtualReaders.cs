// Stand-in for the PC/SC layer: the virtual readers, their cards and the SAM and software module
// secrets come from the plain text file named by the VIRTUAL_READERS_FILE environment variable.
// Each "[reader]" or "[module]" line starts an entry of "key = value" lines; '#' starts a comment.
// No variable or no file means no readers. The file is read again on every lookup, so a card
// taken out of the file is gone from the next call on.
using System;
using System.Collections.Generic;
using System.IO;

namespace RalreLia.AE
{
    internal static class VirtualReaders
    {
        public const string FileVariable = "VIRTUAL_READERS_FILE";

        static readonly Dictionary<uint, string> handles = new Dictionary<uint, string>();
        static uint lastHandle = 0x1000;

        public static string Folder
        {
            get { return Path.GetDirectoryName(Path.GetFullPath(Environment.GetEnvironmentVariable(FileVariable))); }
        }

        public static List<Dictionary<string, string>> Load(string kind)
        {
            var entries = new List<Dictionary<string, string>>();
            string path = Environment.GetEnvironmentVariable(FileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return entries;

            Dictionary<string, string> entry = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("["))
                {
                    entry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (line.Equals("[" + kind + "]", StringComparison.OrdinalIgnoreCase)) entries.Add(entry);
                    continue;
                }
                int equals = line.IndexOf('=');
                if (entry != null && equals > 0)
                    entry[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return entries;
        }

        public static Dictionary<string, string> Find(string kind, string key, string value)
        {
            return Load(kind).Find(e => value != null && value.Equals(Get(e, key)));
        }

        public static string Get(Dictionary<string, string> entry, string key)
        {
            string value;
            return entry != null && entry.TryGetValue(key, out value) && value.Length > 0 ? value : null;
        }

        /// <summary>A new card handle for each connection made to a reader that holds a card.</summary>
        public static uint NewHandle(string readerName)
        {
            lock (handles)
            {
                handles[++lastHandle] = readerName;
                return lastHandle;
            }
        }

        /// <summary>The reader entry behind a card handle, while that reader still holds its card.</summary>
        public static Dictionary<string, string> ReaderOfHandle(uint handle)
        {
            string name;
            lock (handles)
            {
                if (!handles.TryGetValue(handle, out name)) return null;
            }
            var entry = Find("reader", "name", name);
            return Get(entry, "card") == null ? null : entry;
        }

        public static byte[] Hex(string text)
        {
            if (text == null) return null;
            text = text.Replace(" ", "");
            byte[] bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(text.Substring(2 * i, 2), 16);
            return bytes;
        }

        public static byte[] ReadFile(string path)
        {
            return path == null ? null : File.ReadAllBytes(Path.Combine(Folder, path));
        }
    }
}
