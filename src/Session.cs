/*
 * Works out from outside what the game is doing. Detect looks for a running game process, then
 * reads the REMOTE section of race.ini in the user's Documents folder. If the game joined a server
 * at the configured IP, it maps the port to a server definition, and LookupCar turns the car id
 * into a display name through a per-id cache. acRoot and the name cache are static, so every
 * caller and thread shares them, and ForgetCarNames empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace MelnoLor
{
    /// <summary>
    /// Whether we are in acs.exe right now and on which of our servers, taken from the
    /// running game plus the REMOTE section of race.ini.
    /// </summary>
    internal class Session
    {
        public ServerDef Server;        // null = we know it's a race but not whose (e.g. a friend's server)
        public string CarId;
        public string CarName;          // UI name from ui_car.json, else a tidied-up id
        public DateTime Started;        // UTC; only accurate while InGame
        public bool InGame;

        private static string acRoot;

        /// <summary>
        /// A matched IP with an unknown port still gives a key, with "-" in place of the server
        /// key.
        /// </summary>
        public string Key => InGame ? (Server?.Key ?? "-") + "|" + CarId : "";

        public static Session Detect(Config cfg)
        {
            var s = new Session();
            Process ac = null;
            // Takes the first process found under the three names. Its start time becomes Started,
            // falling back to now when that time cannot be read.
            foreach (var n in new[] { "acs", "acs_x86", "acs_pro" })
            { var p = Process.GetProcessesByName(n); if (p.Length > 0) { ac = p[0]; break; } }
            if (ac == null) return s;
            s.InGame = true;
            try { s.Started = ac.StartTime.ToUniversalTime(); } catch { s.Started = DateTime.UtcNow; }

            // Resolved once: the running game's folder, else the Steam search (Sys.FindAc).
            try
            {
                // Set only once per run, so later calls skip both the module lookup and the
                // fallback search.
                if (acRoot == null)
                {
                    try { acRoot = Path.GetDirectoryName(ac.MainModule.FileName); } catch { }
                    if (acRoot == null) acRoot = Sys.FindAc(Sys.SteamPath());
                }
            }
            catch { }
            ac.Dispose();

            var ini = ReadIni(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Assetto Corsa", "cfg", "race.ini"));
            if (Get(ini, "REMOTE", "ACTIVE") != "1") return s;            // in acs but not on a server

            var ip = Get(ini, "REMOTE", "SERVER_IP");
            // A missing or unparsable port leaves port at 0, which goes to ServerByPort as it is.
            int.TryParse(Get(ini, "REMOTE", "SERVER_PORT"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port);
            // This is an ordinal string comparison, so the IP in race.ini must match the
            // configured text exactly.
            if (ip != cfg.ServerIp) return s;   // practice / another IP

            s.Server = cfg.ServerByPort(port);
            s.CarId  = Get(ini, "RACE", "MODEL") ?? "";
            s.CarName = LookupCar(s.CarId);
            return s;
        }

        // ---- car names, cached per id ---------------------------------------------------------
        private static readonly Dictionary<string, string> carNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static string AcRoot { get { if (acRoot == null) try { acRoot = Sys.FindAc(Sys.SteamPath()); } catch { } return acRoot; } }
        public static void ForgetCarNames() { lock (carNames) carNames.Clear(); }

        public static string LookupCar(string id)
        {
            var root = AcRoot;
            if (string.IsNullOrEmpty(id)) return null;
            // The cache read and the insert each take the lock, but the lookup in between does
            // not. Two threads can therefore resolve the same id at once, and the last write wins.
            lock (carNames) { if (carNames.TryGetValue(id, out var hit)) return hit; }

            string name = null;
            try
            {
                var ui = root == null ? null : Path.Combine(root, "content", "cars", id, "ui", "ui_car.json");
                if (ui != null && File.Exists(ui))
                {
                    // Takes the first "name" string value in the file, allowing escaped quotes,
                    // then unescapes it.
                    var m = Regex.Match(File.ReadAllText(ui), "\"name\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                    if (m.Success) name = Regex.Unescape(m.Groups[1].Value).Trim();
                }
            }
            catch { }
            if (string.IsNullOrEmpty(name))                               // verbose ids with no ui json: tidy them up
            {
                // Strips one known prefix and capitalises each underscore-separated token; tokens
                // that contain a digit or have three letters or fewer go all uppercase. For
                // example, "apex_bmw_e36_drift" becomes "BMW E36 Drift".
                var toks = Regex.Replace(id, "^(welsavex|apex_ghost|apex|gue|vdc\\d*|nstyle)_", "", RegexOptions.IgnoreCase).Split('_');
                var sb = new System.Text.StringBuilder();
                foreach (var t in toks)
                    if (t.Length > 0)
                    {
                        if (sb.Length > 0) sb.Append(' ');
                        sb.Append(Regex.IsMatch(t, "\\d") || t.Length <= 3 ? t.ToUpperInvariant()
                                  : char.ToUpperInvariant(t[0]) + t.Substring(1));
                    }
                name = sb.ToString();
            }
            if (name.Length > 120) name = name.Substring(0, 120);     // Discord caps state at 128 chars
            // An empty result is cached too, for example for "welsavex_", where stripping the
            // prefix leaves no tokens.
            lock (carNames) carNames[id] = name;
            return name;
        }

        // tolerant little INI reader — sections + key=value is all race.ini needs
        private static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
        {
            var d = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Dictionary<string, string> cur = null;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    // Unlike Ini, a repeated section merges into the first one and a repeated key
                    // keeps its last value. Lines with no "=" after their first character are
                    // ignored.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        var sec = line.Substring(1, line.Length - 2).Trim();
                        if (!d.TryGetValue(sec, out cur)) d[sec] = cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    else
                    {
                        int eq = line.IndexOf('=');
                        if (cur != null && eq > 0) cur[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch { }
            return d;
        }

        private static string Get(Dictionary<string, Dictionary<string, string>> d, string sec, string key)
            => d.TryGetValue(sec, out var s) && s.TryGetValue(key, out var v) ? v : null;
    }
}
