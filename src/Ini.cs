/*
 * Holds an INI file in memory as an ordered list of sections, each an ordered list of key/value
 * pairs, so Save writes them in the order they were read or added. Load parses a file and Get
 * reads without side effects. Set and Remove edit through Sec, which creates a missing section on
 * demand, and Save writes everything back out. Section and key names match case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelnoLor
{
    // Minimal INI support: sections and key=value lines.
    internal class Ini
    {
        private readonly List<(string Name, List<KeyValuePair<string, string>> Keys)> secs
            = new List<(string, List<KeyValuePair<string, string>>)>();

        public static Ini Load(string path)
        {
            var d = new Ini();
            List<KeyValuePair<string, string>> cur = null;
            try
            {
                // Any read error is swallowed, leaving whatever was parsed so far, and a missing
                // file gives an empty Ini. Comment lines and keys before the first section are
                // dropped, so Save does not keep them.
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(";")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        cur = d.Sec(line.Substring(1, line.Length - 2).Trim());
                    else
                    {
                        var eq = line.IndexOf('=');
                        if (cur != null && eq > 0)
                            cur.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                    }
                }
            }
            catch { }
            return d;
        }

        private List<KeyValuePair<string, string>> Sec(string name)
        {
            foreach (var s in secs)
                if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return s.Keys;
            var keys = new List<KeyValuePair<string, string>>();
            secs.Add((name, keys));
            return keys;
        }

        /// <summary>Lookup that doesn't create the section.</summary>
        public string Get(string sec, string key)
        {
            foreach (var s in secs)
                if (string.Equals(s.Name, sec, StringComparison.OrdinalIgnoreCase))
                    foreach (var kv in s.Keys)
                        if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                            return kv.Value;
            return null;
        }

        public void Set(string sec, string key, string value)
        {
            var keys = Sec(sec);
            int i = keys.FindIndex(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
            // A null value deletes the key but keeps the section, even one Sec just created, which
            // Save still writes as a bare header.
            if (value == null) { if (i >= 0) keys.RemoveAt(i); return; }
            if (i >= 0) keys[i] = new KeyValuePair<string, string>(keys[i].Key, value);
            else keys.Add(new KeyValuePair<string, string>(key, value));
        }

        public void Remove(string sec, string key) => Set(sec, key, null);

        public void Save(string path)
        {
            var sb = new StringBuilder();
            foreach (var s in secs)
            {
                sb.Append('[').Append(s.Name).Append("]\r\n");
                foreach (var kv in s.Keys) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                sb.Append("\r\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Copies the previous file aside first, overwriting any earlier copy. A failed copy
            // does not stop the write. The output is UTF-8 without a BOM, with CRLF line ends.
            if (File.Exists(path)) try { File.Copy(path, path + ".welsavex-backup", true); } catch { }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
