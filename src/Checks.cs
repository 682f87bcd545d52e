/*
 * Builds the list of setup checks and the result each one gives: a status, a short badge, a detail
 * text and buttons. The checks share what they discover through the single Found object in F.
 * Earlier checks fill it in and later checks read it, so All lists Steam before the Steam link and
 * game checks, the game before CSP, Pure, the map and FPS, and the CM check before CSP. DemoResult
 * returns fixed results keyed the same way. The FPS check edits the user's lighting INI with
 * IniGet and IniSet, after keeping a one-time backup that Undo restores or deletes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelnoLor
{
    // ====================== shared bits ======================
    internal class Act
    {
        /// <summary>
        /// Text is the button label and Run is what the click does. Primary is set on the main
        /// action of a result; the other actions leave it false.
        /// </summary>
        public string Text; public Action Run; public bool Primary;
        public Act(string text, Action run, bool primary = false) { Text = text; Run = run; Primary = primary; }
    }

    /// <summary>
    /// One check's outcome. The params constructor appends the given actions in order, so a result
    /// built with no actions has an empty list.
    /// </summary>
    internal class CheckResult
    {
        public St Status; public string Badge; public string Detail;
        public List<Act> Actions = new List<Act>();
        public CheckResult(St s, string badge, string detail, params Act[] acts) { Status = s; Badge = badge; Detail = detail; Actions.AddRange(acts); }
    }

    /// <summary>
    /// Key is the id that DemoResult switches on. Required is set only for steam, ac, cm, csp and
    /// track, and Run produces the live result.
    /// </summary>
    internal class CheckDef
    {
        public string Key, Title;
        public bool Required;
        public Func<CheckResult> Run;
    }

    // what the install checks found out about the system, shared between checks
    internal class Found
    {
        /// <summary>
        /// Null means Steam wasn't found. SteamLink and AssettoCorsa read this value after Steam
        /// has run.
        /// </summary>
        public string SteamPath;
        /// <summary>
        /// Null until AssettoCorsa finds the game. Csp, Pure, Track and FpsSettings return a
        /// WAITING result while it is null.
        /// </summary>
        public string AcPath;
        /// <summary>
        /// Csp offers an open button only when this is non-null.
        /// </summary>
        public string CmExe;
        public string CspVersion;      // as written in the ini, like "0.2.10"
        public string PureVersion;
        public int CspBuild;           // e.g. 3415. 0 = unknown
        public bool CmProtocol;        // Content Manager is registered for ac:// links
    }

    internal static class Checks
    {
        /// <summary>
        /// Each check overwrites its own fields every time it runs, so running the checks again in
        /// list order refreshes what later checks see.
        /// </summary>
        public static Found F = new Found();
        /// <summary>
        /// Demo mode comes only from the exe name. "WELSAVEX-Setup-demo.exe" turns it on,
        /// case-insensitively.
        /// </summary>
        public static readonly bool Demo = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location).EndsWith("-demo", StringComparison.OrdinalIgnoreCase);

        public const string AcAppId = "244210";
        /// <summary>
        /// Value written to CARS_WITH_LIGHTS. FpsSettings offers the change only when the current
        /// value is larger than this.
        /// </summary>
        const int WelsavexCarsWithLights = 5;

        // Demo only: one loud result per check so the UI can show every state.
        public static CheckResult DemoResult(string key, Config cfg)
        {
            // Demo buttons do nothing when clicked.
            Action none = () => { };
            // Cases match the keys in All. Any other key, such as track, falls through to the
            // default result.
            switch (key)
            {
                case "discord_app": return new CheckResult(St.Ok, "READY", "Installed and running.");
                case "discord_welsavex": return new CheckResult(St.Warn, "CONFIRM",
                    "Join the WELSAVEX Discord for server news, giveaways and help. Discord doesn't let apps see your servers, so tick it off once you're in.",
                    new Act("Join WELSAVEX Discord", none, true), new Act("I'm in", none));
                case "steam": return new CheckResult(St.Ok, "READY", "Installed, running and signed in.");
                case "steam_link": return new CheckResult(St.Fail, "NOT LINKED",
                    "Steam account \"driver\" isn't linked to an WELSAVEX account. On the site: sign in with Discord, then press Link Steam. The server knows you by your Steam account, so this is how your cars and points follow you.",
                    new Act("Open my WELSAVEX account", none, true));
                case "ac": return new CheckResult(St.Ok, "READY", "Installed at C:\\Program Files (x86)\\Steam\\steamapps\\common\\assettocorsa");
                case "cm": return new CheckResult(St.Fail, "MISSING",
                    "Content Manager downloads missing WELSAVEX cars and maps for you the first time you join. Free.",
                    new Act("Install it for me", none, true), new Act("Download", none));
                case "csp": return new CheckResult(St.Warn, "UPDATE",
                    "You have v0.2.11 (build 3424). It works, but " + cfg.CspLatestName + " (build " + cfg.CspLatestBuild + ") is out and looks and runs best. In Content Manager: Settings > Custom Shaders Patch, pick the newest version and install.",
                    new Act("Get newest CSP", none, true));
                case "fps": return new CheckResult(St.Optional, "OPTIONAL",
                    "At night 10 cars around you cast real headlight light. On WELSAVEX traffic that costs a lot of FPS.",
                    new Act("Apply WELSAVEX FPS settings", none, true));
                case "pure": return new CheckResult(St.Fail, "MISSING", "Pure runs the sky, lighting and weather on WELSAVEX. Without it nights look flat. Grab it from Alex Moreau's Patreon, then drag the zip onto Content Manager to install.",
                    new Act("Get Pure", none, true));
                default: return new CheckResult(St.Ok, "READY", "Installed (v0.9.3).");
            }
        }

        public static List<CheckDef> All(Config cfg)
        {
            return new List<CheckDef>
            {
                new CheckDef { Key = "discord_app", Title = "Discord", Run = () => DiscordApp(cfg) },
                new CheckDef { Key = "discord_welsavex", Title = "In the WELSAVEX Discord", Run = () => DiscordWelsavex(cfg) },
                new CheckDef { Key = "steam", Title = "Steam", Required = true, Run = () => Steam(cfg) },
                new CheckDef { Key = "steam_link", Title = "Steam linked to WELSAVEX", Run = () => SteamLink(cfg) },
                new CheckDef { Key = "ac", Title = "Assetto Corsa", Required = true, Run = () => AssettoCorsa(cfg) },
                new CheckDef { Key = "cm", Title = "Content Manager", Required = true, Run = () => ContentManager(cfg) },
                new CheckDef { Key = "csp", Title = "Custom Shaders Patch (CSP)", Required = true, Run = () => Csp(cfg) },
                new CheckDef { Key = "pure", Title = "Pure (weather & lighting)", Run = () => Pure(cfg) },
                new CheckDef { Key = "track", Title = "Shutoko Revival Project (map)", Required = true, Run = () => Track(cfg) },
                new CheckDef { Key = "fps", Title = "FPS boost for heavy traffic (optional)", Run = () => FpsSettings(cfg) }
            };
        }

        // ---------- individual checks ----------
        static CheckResult DiscordApp(Config cfg)
        {
            var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string hit = null;
            // The first of the three install folders that has Update.exe wins, and the loop stops
            // there.
            foreach (var f in new[] { "Discord", "DiscordPTB", "DiscordCanary" })
                if (File.Exists(Path.Combine(lad, f, "Update.exe"))) { hit = f; break; }
            bool running = Sys.Running("Discord", "DiscordPTB", "DiscordCanary");
            // Either a found install or a running process counts as OK. A running process decides
            // which message is shown.
            if (hit != null || running)
                return new CheckResult(St.Ok, "READY", running ? "Installed and running." : "Installed.");
            return new CheckResult(St.Warn, "NOT FOUND",
                "The Discord app isn't installed. It's where the crew, server news and help live. Discord in a browser works too.",
                new Act("Get Discord", () => Sys.Open(cfg.DiscordDownload), true));
        }

        static CheckResult DiscordWelsavex(Config cfg)
        {
            var confirmed = State.Get("discord_joined") == "1";
            if (confirmed)
                return new CheckResult(St.Ok, "READY", "You said you're in. See you in #help if anything breaks.",
                    new Act("Open Discord", () => Sys.Open(cfg.DiscordInvite), false));
            return new CheckResult(St.Warn, "CONFIRM",
                "Join the WELSAVEX Discord for server news, giveaways and help. Discord doesn't let apps see your servers, so tick it off once you're in.",
                new Act("Join WELSAVEX Discord", () => Sys.Open(cfg.DiscordInvite), true),
                new Act("I'm in", () => State.Set("discord_joined", "1")));
        }

        static CheckResult Steam(Config cfg)
        {
            // The value is stored even when null, so SteamLink sees null and returns WAITING.
            F.SteamPath = Sys.SteamPath();
            if (F.SteamPath == null)
                return new CheckResult(St.Fail, "MISSING", "Steam isn't installed. Assetto Corsa runs through Steam.",
                    new Act("Get Steam", () => Sys.Open(cfg.SteamDownload), true));
            bool running = Sys.Running("steam");
            // A positive ActiveUser is read as signed in. Any other value gets the sign-in prompt,
            // but the status stays Ok either way.
            int au = Sys.RegInt(RegistryHive.CurrentUser, @"Software\Valve\Steam\ActiveProcess", "ActiveUser");
            var msg = !running ? "Installed. It will open when you drive."
                    : au > 0 ? "Installed, running and signed in."
                    : "Installed and running. Sign in before you drive.";
            return new CheckResult(St.Ok, "READY", msg);
        }

        static CheckResult SteamLink(Config cfg)
        {
            // Built up front because both the offline result and the not-linked result attach it.
            var open = new Act("Open my WELSAVEX account", () => Sys.Open(cfg.AccountUrl), true);
            if (F.SteamPath == null)
                return new CheckResult(St.Fail, "WAITING", "Needs Steam first.");
            string name;
            var id = Sys.SteamId64(F.SteamPath, out name);
            if (id == null)
                return new CheckResult(St.Warn, "SIGN IN", "Sign in to Steam so we can see which account you play on, then press Check again.");
            var who = string.IsNullOrEmpty(name) ? "Your Steam account" : "Steam account \"" + name + "\"";

            bool linked, discord, crew;
            try
            {
                // The lookup carries the 64-bit Steam id returned by Sys.SteamId64.
                var ans = Net.GetString(cfg.SteamCheckUrl + "?id=" + id, 6000);
                var obj = new JavaScriptSerializer().DeserializeObject(ans) as Dictionary<string, object>;
                // Only "linked" is required. An answer that isn't a JSON object, or that lacks it,
                // is treated like a network failure.
                if (obj == null || !obj.ContainsKey("linked")) throw new Exception("bad answer");
                linked = obj["linked"] is bool && (bool)obj["linked"];
                // A "discord" or "crew" value that is missing or isn't a boolean counts as false,
                // as does a non-boolean "linked".
                discord = obj.ContainsKey("discord") && obj["discord"] is bool && (bool)obj["discord"];
                crew = obj.ContainsKey("crew") && obj["crew"] is bool && (bool)obj["crew"];
            }
            catch
            {
                // Any failure, whether network, parsing or a missing key, gives a warning rather
                // than a failure.
                return new CheckResult(St.Warn, "OFFLINE", "Couldn't reach the WELSAVEX site to check your link. Check your internet, then press Check again.", open);
            }

            // Results are chosen in order: not linked is Fail, linked without Discord is Warn,
            // linked with Discord but no crew is Ok LINKED, and all three true is CREW. So crew
            // only matters once discord is true.
            if (!linked)
                return new CheckResult(St.Fail, "NOT LINKED", who + " isn't linked to an WELSAVEX account. On the site: sign in with Discord, then press Link Steam. The server knows you by your Steam account, so this is how your cars and points follow you.", open);
            if (!discord)
                return new CheckResult(St.Warn, "NO DISCORD", who + " is linked, but that WELSAVEX account isn't in the WELSAVEX Discord, so Crew cars stay locked.",
                    new Act("Join WELSAVEX Discord", () => Sys.Open(cfg.DiscordInvite), true));
            if (!crew)
                return new CheckResult(St.Ok, "LINKED", who + " is linked. Free cars are open. Crew cars unlock with Crew.",
                    new Act("Get Crew", () => Sys.Open(cfg.AccountUrl), false));
            return new CheckResult(St.Ok, "CREW", who + " is linked with Crew. All cars are unlocked.");
        }

        static CheckResult AssettoCorsa(Config cfg)
        {
            // F.SteamPath is passed through even when it is null.
            F.AcPath = Sys.FindAc(F.SteamPath);
            // Attached to both failure results so the user can point at the folder by hand. The
            // chosen path is saved under the "ac_path" state key.
            var pick = new Act("Find my AC folder", PickAcFolder);
            if (F.AcPath == null)
            {
                // A registry key for the app id is taken to mean the game is owned but not
                // installed, which gives an install link. Otherwise the store page is offered.
                if (Sys.RegKeyExists(RegistryHive.CurrentUser, @"Software\Valve\Steam\Apps\" + AcAppId))
                    return new CheckResult(St.Fail, "NOT INSTALLED", "You own Assetto Corsa on Steam but it isn't installed (or it's somewhere we couldn't find).",
                        new Act("Install in Steam", () => Sys.Open("steam://install/" + AcAppId), true), pick);
                return new CheckResult(St.Fail, "MISSING", "Assetto Corsa wasn't found. Buy it on Steam (the original AC, not Competizione or EVO).",
                    new Act("Open in Steam", () => Sys.OpenSteamStore(AcAppId), true), pick);
            }
            // If the game's folder under Documents is missing, the game is treated as never
            // started.
            var saves = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Assetto Corsa");
            if (!Directory.Exists(saves))
                return new CheckResult(St.Warn, "RUN ONCE", "Installed at " + F.AcPath + ", but it has never been started. Launch it once from Steam, then close it.",
                    new Act("Launch AC", () => Sys.Open("steam://rungameid/" + AcAppId), true));
            return new CheckResult(St.Ok, "READY", "Installed at " + F.AcPath);
        }

        static void PickAcFolder()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Pick your assettocorsa folder (the one with acs.exe in it).";
                // Cancelling the dialog leaves the stored path unchanged.
                if (dlg.ShowDialog() != DialogResult.OK) return;
                var p = dlg.SelectedPath;
                // Also accepts the parent folder. For example, picking steamapps\common resolves
                // to steamapps\common\assettocorsa when only that subfolder passes IsAcDir.
                if (!Sys.IsAcDir(p) && Sys.IsAcDir(Path.Combine(p, "assettocorsa"))) p = Path.Combine(p, "assettocorsa");
                // Only a folder that passes IsAcDir is stored.
                if (!Sys.IsAcDir(p))
                    MessageBox.Show("That folder doesn't have acs.exe in it. Look for steamapps\\common\\assettocorsa.", "WELSAVEX", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else State.Set("ac_path", p);
            }
        }

        static CheckResult ContentManager(Config cfg)
        {
            bool proto;
            F.CmExe = Sys.FindCm(out proto);
            F.CmProtocol = proto;
            var install = new Act("Install it for me", () => MainForm.Instance.InstallContentManager(), true);
            var download = new Act("Download", () => Sys.Open(cfg.CmZip));
            if (F.CmExe == null)
            {
                // If the app's data folder exists but no exe is found, the result is an OPEN IT
                // warning instead of MISSING.
                var fresh = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcTools Content Manager"));
                return fresh
                    ? new CheckResult(St.Warn, "OPEN IT", "Content Manager has been used on this PC, but we can't find the app. Open Content Manager once so join links work, or reinstall it.", install, download)
                    : new CheckResult(St.Fail, "MISSING", "Content Manager downloads missing WELSAVEX cars and maps for you the first time you join. Free.", install, download);
            }
            // The exe was found but the protocol isn't registered yet, so this is a warning with a
            // button to open the app.
            if (!F.CmProtocol)
                return new CheckResult(St.Warn, "OPEN IT", "Found it. Open Content Manager once and point it at your AC folder so the Join button can talk to it.",
                    new Act("Open Content Manager", () => Sys.Run(F.CmExe), true));
            // The version is left out of the text when FileVersion returns null.
            var ver = Sys.FileVersion(F.CmExe);
            return new CheckResult(St.Ok, "READY", "Installed" + (ver != null ? " (v" + ver + ")" : "") + ".",
                new Act("Open", () => Sys.Run(F.CmExe)));
        }

        static CheckResult Csp(Config cfg)
        {
            // Reset first so that an early WAITING or MISSING return doesn't leave a stale version
            // behind for FpsSettings to read.
            F.CspVersion = null;
            F.CspBuild = 0;
            const string withUs = "In Content Manager: Settings > Custom Shaders Patch, pick the newest version and install. The newest previews come from k7dev's Patreon.";
            // When the CM exe is known, opening it is the primary action and "Get newest CSP"
            // becomes secondary. Otherwise "Get" is the only action and is primary.
            var openCm = F.CmExe != null ? new Act("Open Content Manager", () => Sys.Run(F.CmExe), true) : null;
            var get = new Act("Get newest CSP", () => Sys.Open(cfg.CspUrl), openCm == null);
            var acts = openCm != null ? new[] { openCm, get } : new[] { get };

            // The actions are built but not attached here.
            if (F.AcPath == null) return new CheckResult(St.Fail, "WAITING", "Needs Assetto Corsa first.");
            var manifest = Path.Combine(F.AcPath, "extension", "config", "data_manifest.ini");
            // The presence of data_manifest.ini is what counts as CSP being installed.
            if (!File.Exists(manifest))
                return new CheckResult(St.Fail, "MISSING", "CSP isn't installed. WELSAVEX needs it for traffic, the WELSAVEX menu and visuals. " + withUs, acts);

            var text = "";
            // An unreadable manifest is treated as empty, which gives version "unknown" and build
            // 0.
            try { text = File.ReadAllText(manifest); } catch { }
            // Both patterns are anchored per line. "SHADERS_PATCH = 0.2.11" gives "0.2.11". The
            // SHADERS_PATCH_BUILD line can't match this pattern because "_" follows the name where
            // only spaces or "=" are allowed.
            var mVer = Regex.Match(text, @"^\s*SHADERS_PATCH\s*=\s*(\S+)", RegexOptions.Multiline);
            var mBuild = Regex.Match(text, @"^\s*SHADERS_PATCH_BUILD\s*=\s*(\d+)", RegexOptions.Multiline);
            F.CspVersion = mVer.Success ? mVer.Groups[1].Value : "unknown";
            F.CspBuild = mBuild.Success ? int.Parse(mBuild.Groups[1].Value) : 0;
            // Example: "v0.2.11 (build 3424)", or "vunknown" with no build part when neither value
            // was found.
            var label = "v" + F.CspVersion + (F.CspBuild > 0 ? " (build " + F.CspBuild + ")" : "");

            // dwrite.dll in the game folder is taken as the sign that CSP is switched on.
            bool wired = File.Exists(Path.Combine(F.AcPath, "dwrite.dll"));
            if (!wired)
                return new CheckResult(St.Fail, "TURNED OFF", "CSP " + label + " is installed but switched off. Turn it on in Content Manager: Settings > Custom Shaders Patch.", acts);
            // A build of 0 skips both comparisons, so an unknown build ends at READY. Example:
            // with a minimum of 3000 and a latest of 3424, build 3415 gives UPDATE and build 2900
            // gives TOO OLD.
            if (F.CspBuild > 0 && F.CspBuild < cfg.CspMinBuild)
                return new CheckResult(St.Fail, "TOO OLD", "You have " + label + ". WELSAVEX needs build " + cfg.CspMinBuild + " or newer. " + withUs, acts);
            if (F.CspBuild > 0 && F.CspBuild < cfg.CspLatestBuild)
                return new CheckResult(St.Warn, "UPDATE", "You have " + label + ". It works, but " + cfg.CspLatestName + " (build " + cfg.CspLatestBuild + ") is out and looks and runs best. " + withUs, acts);
            return new CheckResult(St.Ok, "READY", label + ". That's the newest.");
        }

        static CheckResult Pure(Config cfg)
        {
            // Reset so an early return leaves no stale version.
            F.PureVersion = null;
            var get = new Act("Get Pure", () => Sys.Open(cfg.PureUrl), true);
            const string how = "Grab it from Alex Moreau's Patreon, then drag the zip onto Content Manager to install.";
            if (F.AcPath == null) return new CheckResult(St.Fail, "WAITING", "Needs Assetto Corsa first.");
            var pureDir = Path.Combine(F.AcPath, "extension", "weather", "pure");
            if (!Directory.Exists(pureDir))
                return new CheckResult(St.Fail, "MISSING", "Pure runs the sky, lighting and weather on WELSAVEX. Without it nights look flat. " + how, get);
            string ver = null;
            try
            {
                // A missing or unreadable manifest.ini throws and is caught. The version then
                // stays null, and the result is a plain "Installed."
                var m = Regex.Match(File.ReadAllText(Path.Combine(pureDir, "manifest.ini")), @"^\s*VERSION\s*=\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (m.Success) ver = m.Groups[1].Value;
            }
            catch { }
            F.PureVersion = ver;
            // Versions are compared only when one was actually read.
            if (ver != null && Sys.VersionLess(ver, cfg.PureLatest))
                return new CheckResult(St.Warn, "UPDATE", "You have Pure " + ver + ". Pure " + cfg.PureLatest + " is out. " + how, get);
            return new CheckResult(St.Ok, "READY", ver != null ? "Pure " + ver + " installed." : "Installed.");
        }

        static string UserLightingIni()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Assetto Corsa", "cfg", "extension", "lighting_fx.ini");
        }

        // --- careful read / write of an INI keeping every other line as it is ---
        internal static string IniGet(string text, string section, string key)
        {
            // cur holds the current section name. Lines before any header have a null cur and
            // never match a section.
            string cur = null;
            // Captures the value up to the first semicolon or whitespace, so "CARS_WITH_LIGHTS = 8
            // ; note" gives "8". The key must start the trimmed line and is matched
            // case-insensitively.
            var rx = new Regex(@"^" + Regex.Escape(key) + @"\s*=\s*([^;\s]+)", RegexOptions.IgnoreCase);
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                // The header name is trimmed of brackets and spaces, so "[ PERFORMANCE ]" gives
                // "PERFORMANCE".
                if (line.StartsWith("[")) { cur = line.Trim('[', ']', ' '); continue; }
                if (!string.Equals(cur, section, StringComparison.OrdinalIgnoreCase)) continue;
                var m = rx.Match(line);
                // The scan goes through every section with the matching name, and the first
                // matching key wins.
                if (m.Success) return m.Groups[1].Value;
            }
            return null;
        }

        internal static string IniSet(string text, string section, string key, string value)
        {
            // Line endings are normalised to \n for the scan, and the result is rejoined with
            // \r\n.
            var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            // secHdr is the index of the first matching header, or -1. secEnd is the index of the
            // next header after it, or the line count.
            int secHdr = -1, secEnd = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                var t = lines[i].Trim();
                if (t.StartsWith("["))
                {
                    // Stops at the first header after the matched section, so later sections with
                    // the same name are never edited.
                    if (secHdr >= 0) { secEnd = i; break; }
                    if (string.Equals(t.Trim('[', ']', ' '), section, StringComparison.OrdinalIgnoreCase)) secHdr = i;
                }
            }
            if (secHdr < 0)
            {
                // A new section is appended after a blank separator line, unless the last line is
                // already blank.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim() != "") lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
                return string.Join("\r\n", lines) + "\r\n";
            }
            for (int i = secHdr + 1; i < secEnd; i++)
            {
                // Only the first matching line is replaced, and the whole line is rewritten, so
                // anything after the value on that line is dropped.
                if (Regex.IsMatch(lines[i], @"^\s*" + Regex.Escape(key) + @"\s*=", RegexOptions.IgnoreCase))
                {
                    lines[i] = key + "=" + value;
                    return string.Join("\r\n", lines);
                }
            }
            int at = secEnd;
            while (at > secHdr + 1 && lines[at - 1].Trim() == "") at--;
            lines.Insert(at, key + "=" + value);
            return string.Join("\r\n", lines);
        }

        static int CarsWithLightsNow()
        {
            // The user file is read first, then the game's extension config. The first value that
            // parses as an integer wins.
            foreach (var ini in new[] { UserLightingIni(), F.AcPath != null ? Path.Combine(F.AcPath, "extension", "config", "lighting_fx.ini") : null })
            {
                if (ini == null || !File.Exists(ini)) continue;
                string val = null;
                try { val = IniGet(File.ReadAllText(ini), "PERFORMANCE", "CARS_WITH_LIGHTS"); } catch { }
                int n; if (val != null && int.TryParse(val, out n)) return n;
            }
            // Used when neither file gives an integer.
            return 10;
        }

        static void ApplyFpsSettings()
        {
            var f = UserLightingIni();
            try
            {
                // Refuses while acs or acs_x86 is running.
                if (Sys.Running("acs", "acs_x86"))
                { MessageBox.Show("Close Assetto Corsa first, then press the button again.", "WELSAVEX", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                var text = File.Exists(f) ? File.ReadAllText(f) : "";
                // The backup is made only once. The .none marker records that no file existed, so
                // later applies never overwrite the original backup.
                if (!File.Exists(f + ".before_welsavex") && !File.Exists(f + ".before_welsavex.none"))
                {
                    if (File.Exists(f)) File.Copy(f, f + ".before_welsavex", true);
                    else File.WriteAllText(f + ".before_welsavex.none", "lighting_fx.ini did not exist before WELSAVEX changed it");
                }
                // Both keys go into PERFORMANCE, and IniSet creates that section if it is absent.
                text = IniSet(text, "PERFORMANCE", "CARS_WITH_LIGHTS", WelsavexCarsWithLights.ToString());
                text = IniSet(text, "PERFORMANCE", "ENABLE_REFLECTION_LIGHT", "0");
                File.WriteAllText(f, text);
            }
            catch (Exception ex)
            { MessageBox.Show("Couldn't save the setting: " + ex.Message, "WELSAVEX", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        static bool FpsUndoAvailable()
        {
            var f = UserLightingIni();
            return File.Exists(f + ".before_welsavex") || File.Exists(f + ".before_welsavex.none");
        }

        static void UndoFpsSettings()
        {
            var f = UserLightingIni();
            try
            {
                if (Sys.Running("acs", "acs_x86"))
                { MessageBox.Show("Close Assetto Corsa first, then press the button again.", "WELSAVEX", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // A restore copies the backup back and deletes it. The .none case deletes the file
                // that Apply created. Either way the backup is gone, so the next Apply backs up
                // the restored state.
                if (File.Exists(f + ".before_welsavex")) { File.Copy(f + ".before_welsavex", f, true); File.Delete(f + ".before_welsavex"); }
                else if (File.Exists(f + ".before_welsavex.none")) { if (File.Exists(f)) File.Delete(f); File.Delete(f + ".before_welsavex.none"); }
            }
            catch (Exception ex)
            { MessageBox.Show("Couldn't put it back: " + ex.Message, "WELSAVEX", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        static CheckResult FpsSettings(Config cfg)
        {
            // Csp sets the version to "unknown" once the manifest exists, so this waits only when
            // Csp returned before reading the manifest.
            if (F.AcPath == null || (F.CspBuild == 0 && F.CspVersion == null))
                return new CheckResult(St.Warn, "WAITING", "Needs Assetto Corsa and CSP first.");

            var now = CarsWithLightsNow();
            // Example: a current value of 10 is above 5, so the apply button is offered. A value
            // of 5 or below gives READY.
            if (now > WelsavexCarsWithLights)
                return new CheckResult(St.Optional, "OPTIONAL",
                    "Only if you want more FPS at night. Right now " + now + " cars around you cast real headlight light, which costs FPS in heavy traffic. One click sets it to the nearest " + WelsavexCarsWithLights + " (every car still shows its lights) and turns off light in reflections. Close AC first. Don't like it? An Undo button puts your old settings back.",
                    new Act("Apply WELSAVEX FPS settings", ApplyFpsSettings, true));

            var acts = new List<Act>();
            // Undo appears only while a backup or a .none marker exists.
            if (FpsUndoAvailable()) acts.Add(new Act("Undo", UndoFpsSettings));
            return new CheckResult(St.Ok, "READY",
                "Only the nearest " + now + " cars cast headlight light at night. Good for FPS with heavy traffic." + (FpsUndoAvailable() ? " Don't like it? Undo puts your old lighting settings back." : ""),
                acts.ToArray());
        }

        static CheckResult Track(Config cfg)
        {
            if (F.AcPath == null) return new CheckResult(St.Fail, "WAITING", "Needs Assetto Corsa first.");
            // The folder name comes from cfg.TrackId.
            var track = Path.Combine(F.AcPath, "content", "tracks", cfg.TrackId);
            var get = new Act("Get the map", () => Sys.Open(cfg.TrackUrl), true);
            if (!Directory.Exists(track))
                return new CheckResult(St.Fail, "MISSING", "WELSAVEX runs on " + cfg.TrackName + ". It's free: download it, then drag the zip onto Content Manager to install.", get);
            string ver = null;
            try
            {
                var ui = Path.Combine(track, "ui");
                // Searches the ui subtree for ui_track.json files, and the first one with a
                // "version" field wins. A read error ends the search and leaves the version off
                // the text.
                if (Directory.Exists(ui))
                    foreach (var f in Directory.GetFiles(ui, "ui_track.json", SearchOption.AllDirectories))
                    {
                        var m = Regex.Match(File.ReadAllText(f), "\"version\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                        if (m.Success) { ver = m.Groups[1].Value; break; }
                    }
            }
            catch { }
            return new CheckResult(St.Ok, "READY", "Installed" + (ver != null ? " (v" + ver + ")" : "") + ".");
        }
    }
}
