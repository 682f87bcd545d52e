using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MelnoLor {
    static class Sys {
        /// <summary>
        /// Added to the ActiveUser registry number in SteamId64 to form the 17-digit id used as
        /// block keys in loginusers.vdf.
        /// </summary>
        const long SteamId64Base = 76561197960265728L;

        /// <summary>
        /// Shell execution lets the system choose the handler for web and custom-scheme links; a
        /// failure is shown in a message box instead of thrown.
        /// </summary>
        public static void Open(string url){
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show("Couldn't open:\n" + url + "\n\n" + ex.Message, "WELSAVEX"); }
        }

        // steam:// first: a browser prompts "Open Steam?" otherwise. It falls back
        // to the web store when Steam isn't installed to answer a steam:// link.
        public static void OpenSteamStore(string appId) {
            if (SteamPath() != null) { Open("steam://store/" + appId); return; }
            Open("https://store.steampowered.com/app/" + appId);
        }

        /// <summary>
        /// The working directory is the executable's own folder, so relative paths in the started
        /// program resolve from there.
        /// </summary>
        public static void Run(string exe, string args = null) {
            try { Process.Start(new ProcessStartInfo(exe, args ?? "") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) }); }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show("Couldn't start " + exe + "\n\n" + ex.Message, "WELSAVEX"); }
        }

        /// <summary>
        /// Returns true on the first name with any process; every handle is disposed, and a failed
        /// lookup for one name moves on to the next.
        /// </summary>
        public static bool Running(params string[] names) {
            foreach (string n in names) {
                try { var procs = Process.GetProcessesByName(n); bool any = procs.Length > 0; foreach (var p in procs) p.Dispose(); if (any) return true; }
                catch { }
            }
            return false;
        }

        public static string FileVersion(string path) {
            try { var v = FileVersionInfo.GetVersionInfo(path); return String.IsNullOrWhiteSpace(v.FileVersion) ? null : v.FileVersion.Trim(); }
            catch { return null; }
        }

        // ---- Registry ----
        static RegistryKey OpenKey(RegistryHive hive, RegistryView view, string key) {
            // Returns null on any failure; callers wrap the result in using, which accepts null.
            try { return RegistryKey.OpenBaseKey(hive, view).OpenSubKey(key); } catch { return null; }
        }
        public static string RegStr(RegistryHive hive, string key, string name, RegistryView view = RegistryView.Default) {
            using (RegistryKey k = OpenKey(hive, view, key)) { object v = k == null ? null : k.GetValue(name); return v == null ? null : Convert.ToString(v); }
        }
        public static int RegInt(RegistryHive hive, string key, string name) {
            // Yields 0 when the key or value is missing or not numeric, so callers treat 0 as
            // unset.
            using (RegistryKey k = OpenKey(hive, RegistryView.Default, key)) { try { return Convert.ToInt32(k == null ? 0 : k.GetValue(name)); } catch { return 0; } }
        }
        public static bool RegKeyExists(RegistryHive hive, string key) {
            using (RegistryKey k = OpenKey(hive, RegistryView.Default, key)) { return k != null; }
        }

        // ---- Steam ----
        public static string SteamPath() {
            // Tried in order: the current user's SteamPath, then the machine-wide InstallPath in
            // the 32-bit and 64-bit registry views.
            string[] candidates = new string[] {
                RegStr(RegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
                RegStr(RegistryHive.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath", RegistryView.Registry32),
                RegStr(RegistryHive.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath", RegistryView.Registry64)
            };
            foreach (string c in candidates) {
                if (String.IsNullOrWhiteSpace(c)) continue;
                // Forward slashes become backslashes; a candidate counts only if steam.exe exists
                // there.
                string p = c.Replace('/', '\\');
                if (File.Exists(Path.Combine(p, "steam.exe"))) return p;
            }
            return null;
        }

        // Reads the logged-in account from Steam's own files instead of asking it.
        public static string SteamId64(string steamPath, out string persona) {
            persona = null;
            var names = new Dictionary<string, string>();
            string fallback = null;
            try {
                string vdf = Path.Combine(steamPath, "config", "loginusers.vdf");
                if (File.Exists(vdf)) {
                    // Each match is a 17-digit id followed by a brace block without nested braces;
                    // persona names are mapped by id, and the last block with MostRecent "1",
                    // matched without case, becomes the fallback.
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"(\\d{17})\"\\s*\\{([^}]*)\\}")) {
                        string block = m.Groups[2].Value;
                        Match p = Regex.Match(block, "\"PersonaName\"\\s+\"([^\"]*)\"");
                        if (p.Success) names[m.Groups[1].Value] = p.Groups[1].Value;
                        if (Regex.IsMatch(block, "\"(?i:mostrecent)\"\\s+\"1\"")) fallback = m.Groups[1].Value;
                    }
                }
            } catch { }
            string id = null;
            // A positive ActiveUser wins over the file, e.g. ActiveUser 1 gives SteamId64Base + 1.
            // Persona is set only if the chosen id also appears in the file.
            int active = RegInt(RegistryHive.CurrentUser, @"Software\Valve\Steam\ActiveProcess", "ActiveUser");
            if (active > 0) id = (SteamId64Base + active).ToString();
            else if (fallback != null) id = fallback;
            string n;
            if (id != null && names.TryGetValue(id, out n)) persona = n;
            return id;
        }

        // ---- Assetto Corsa ----
        public static bool IsAcDir(string d) {
            try { return !String.IsNullOrEmpty(d) && File.Exists(Path.Combine(d, "acs.exe")); } catch { return false; }
        }

        /// <summary>
        /// Order: cached State path, the uninstall entry in the 64- then 32-bit view, each Steam
        /// library, then common Steam folders on ready fixed drives. A candidate must contain
        /// acs.exe.
        /// </summary>
        public static string FindAc(string steamPath) {
            string cached = State.Get("ac_path");
            if (IsAcDir(cached)) return cached;
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                string loc = RegStr(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App " + Checks.AcAppId, "InstallLocation", view);
                if (IsAcDir(loc)) return loc;
            }
            if (steamPath != null) {
                foreach (string lib in SteamLibraries(steamPath)) {
                    string d = Path.Combine(lib, "steamapps", "common", "assettocorsa");
                    if (IsAcDir(d)) return d;
                }
            }
            foreach (DriveInfo di in DriveInfo.GetDrives()) {
                try {
                    if (di.DriveType != DriveType.Fixed || !di.IsReady) continue;
                    foreach (string rel in new[] { @"Program Files (x86)\Steam", @"Program Files\Steam", @"SteamLibrary", @"Steam", @"Games\Steam", @"Games\SteamLibrary" }) {
                        string d = Path.Combine(di.RootDirectory.FullName, rel, "steamapps", "common", "assettocorsa");
                        if (IsAcDir(d)) return d;
                    }
                } catch { }
            }
            return null;
        }

        public static List<string> SteamLibraries(string steamPath) {
            // Steam's own folder comes first, then each path from libraryfolders.vdf with doubled
            // backslashes collapsed; duplicates are dropped ignoring case, and a read error keeps
            // what was gathered.
            var list = new List<string> { steamPath };
            try {
                string vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (Match mm in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                        list.Add(mm.Groups[1].Value.Replace("\\\\", "\\"));
            } catch { }
            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---- Content Manager ----
        public static string CmInstallDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Content Manager"); }
        }

        // The acmanager:// handler is checked first since it is the one thing that
        // costs nothing: two registry reads, and it answers for any install style.
        public static string FindCm(out bool protocol) {
            protocol = false;
            // An empty value name reads the key's default value, the handler's command line; the
            // per-user class is tried before the merged classes root.
            string pCmd = RegStr(RegistryHive.CurrentUser, @"Software\Classes\acmanager\shell\open\command", "")
                       ?? RegStr(RegistryHive.ClassesRoot, @"acmanager\shell\open\command", "");
            string pExe = ExeFromCommand(pCmd);
            // protocol is set only here; the exe is cached in State for the next lookup.
            if (pExe != null && File.Exists(pExe)) { protocol = true; State.Set("cm_path", pExe); return pExe; }

            string cached = State.Get("cm_path");
            if (!String.IsNullOrEmpty(cached) && File.Exists(cached)) return cached;

            // Installed but not running is the common case, so try the default
            // location before the process sweep that only catches a running copy.
            try {
                if (Directory.Exists(CmInstallDir)) {
                    // Takes the first exe whose name starts with "Content Manager"; this find is
                    // returned without caching.
                    string f = Directory.GetFiles(CmInstallDir, "*.exe").FirstOrDefault(p => Path.GetFileName(p).StartsWith("Content Manager", StringComparison.OrdinalIgnoreCase));
                    if (f != null) return f;
                }
            } catch { }
            foreach (string procName in new[] { "Content Manager", "Content Manager Safe" }) {
                try {
                    foreach (Process p in Process.GetProcessesByName(procName)) {
                        try {
                            string pf = null;
                            // MainModule can throw for a process that can't be inspected; pf then
                            // stays null, File.Exists(null) is false, and the loop moves on.
                            try { pf = p.MainModule.FileName; } catch { }
                            if (File.Exists(pf)) { State.Set("cm_path", pf); return pf; }
                        }
                        finally { p.Dispose(); }
                    }
                } catch { }
            }
            return null;
        }

        static string ExeFromCommand(string cmd) {
            if (String.IsNullOrWhiteSpace(cmd)) return null;
            cmd = cmd.Trim();
            // A quoted command yields the text inside the first pair of quotes, and an empty pair
            // gives null; an unquoted one is cut just after the first ".exe".
            if (cmd.StartsWith("\"")) { int e = cmd.IndexOf('"', 1); return e > 1 ? cmd.Substring(1, e - 1) : null; }
            int exeAt = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exeAt > 0 ? cmd.Substring(0, exeAt + 4) : null;
        }

        public static bool VersionLess(string a, string b) {
            Version va, vb;
            // Either side failing to parse returns false, so an unreadable version never counts as
            // older. "0.3.0-preview634" against "0.3.1" compares 0.3.0 with 0.3.1 and returns
            // true.
            if (!Version.TryParse(Clean(a), out va)) return false;
            if (!Version.TryParse(Clean(b), out vb)) return false;
            return va < vb;
        }
        /// <summary>
        /// Takes the first run of up to four dot-separated numbers, so "0.3.0-preview634" becomes
        /// "0.3.0". A lone number gets ".0" because Version needs two parts ("v3" becomes "3.0"),
        /// and no digits at all gives null, which doesn't parse.
        /// </summary>
        static string Clean(string v) {
            Match m = Regex.Match(v ?? "", @"\d+(\.\d+){0,3}");
            if (!m.Success) return null;
            string s = m.Value;
            return s.Contains(".") ? s : s + ".0";
        }
    }
}
