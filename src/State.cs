/*
 * Keeps a small key=value store in a file under the roaming application data folder, loaded lazily
 * on first access and rewritten whole on every Set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelnoLor {
    // Caches everything that is expensive to learn, so every launch after the first
    // is fast.
    static class State {
        static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WELSAVEX");
        static readonly string FilePath = Path.Combine(Dir, "setup-check.ini");
        static Dictionary<string, string> data;

        static Dictionary<string, string> Data {
            get {
                if (data != null) return data;
                // Keys compare without case, so "AC_PATH" and "ac_path" are one entry; a missing
                // or unreadable file yields an empty store.
                data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try {
                    if (File.Exists(FilePath))
                        foreach (string line in File.ReadAllLines(FilePath)) {
                            int eq = line.IndexOf('=');
                            // Splits at the first '=', so values may contain '='; a line with
                            // nothing before it is skipped and a repeated key keeps its last
                            // value.
                            if (eq > 0) data[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                        }
                } catch { }
                return data;
            }
        }

        public static string Get(string key) { string v; return Data.TryGetValue(key, out v) ? v : null; }

        // Flags are stored as "1" or "0", so "OFF" survives as a value; only a
        // missing key falls back to the default.
        public static bool Flag(string key, bool def) { string v = Get(key); return v != null ? v == "1" : def; }
        public static void SetFlag(string key, bool on) { Set(key, on ? "1" : "0"); }

        public static void Set(string key, string value) {
            // Updated in memory first and kept even if writing fails, lasting then for this run
            // only; null is stored as empty text.
            Data[key] = value ?? "";
            try {
                Directory.CreateDirectory(Dir);
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in Data) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                File.WriteAllText(FilePath, sb.ToString());
            } catch { }
        }
    }
}
