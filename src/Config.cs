/*
 * Holds the launcher's settings: built-in defaults, overlaid by Load with whatever a remote JSON
 * document supplies. Load fetches and parses that document. Apply then copies each known key onto
 * a field through Str and Int, which walk nested objects with Dig and keep the current value when
 * a key is missing, blank or unconvertible. The server list is rebuilt from the document only when
 * it yields at least one usable entry; otherwise ServerDef.Defaults stays. The URL helpers build
 * on Site, so they follow any override Load applies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace MelnoLor {
    // Everything the launcher needs that can change between releases. Fetched from
    // checker.json so a new server, a renamed track or a fresh CSP build ships
    // without cutting a new launcher.
    class Config {
        public const string AppVersion = "2.1.13";

        public const string ConfigUrl = "https://www.drivers-club.example/setup/checker.json";

        /// <summary>
        /// Set only after a JSON object was parsed and applied; stays false when the fetch or parse
        /// fails and every field keeps its default.
        /// </summary>
        public bool LoadedFromWeb = false;

        // Absolute path, joined against the site root.
        public string Url(string path) {
            // Anything not starting with "http", ignoring case, counts as relative: a Site of
            // "root/" and a path of "/img.png" give "root/img.png", and a null path gives the site
            // root plus one slash.
            if (path == null || !path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) {
                return Site.TrimEnd('/') + "/" + (path ?? "").TrimStart('/');
            }
            return path;
        }

        /// <summary>
        /// The key is escaped, so a key containing spaces or ampersands stays one query value.
        /// </summary>
        public string StatusUrlFor(ServerDef s) {
            return Site.TrimEnd('/') + "/api/server?s=" + Uri.EscapeDataString(s.Key);
        }

        /// <summary>
        /// Uses the entry's own HttpPort rather than ServerHttpPort, so each server gets its own
        /// join link while sharing ServerIp.
        /// </summary>
        public string JoinUriFor(ServerDef s) {
            return "acmanager://race/online/join?ip=" + ServerIp
                + "&httpPort=" + s.HttpPort.ToString(CultureInfo.InvariantCulture);
        }

        public ServerDef ServerByPort(int tcpPort) {
            foreach (ServerDef s in Servers) if (s.Port == tcpPort) return s;
            return null;
        }

        /// <summary>
        /// Base for every derived URL; each use trims a trailing slash, so a Site ending in "/" is
        /// not doubled.
        /// </summary>
        public string Site = "https://www.drivers-club.example";

        public string DiscordInvite = "https://drivers-club.example/discord";
        public string DiscordDownload = "https://discord.com/download";
        public string SteamDownload = "https://store.steampowered.com/about/";

        public string StatusUrl { get { return Site.TrimEnd('/') + "/api/server"; } }
        public string HelpUrl { get { return Site.TrimEnd('/') + "/join"; } }
        public string AccountUrl { get { return Site.TrimEnd('/') + "/account"; } }
        public string SteamCheckUrl { get { return Site.TrimEnd('/') + "/api/steam-check"; } }
        public string FilterApiUrl { get { return Site.TrimEnd('/') + "/api/filter"; } }

        public string JoinUri {
            get {
                return "acmanager://race/online/join?ip=" + ServerIp
                    + "&httpPort=" + ServerHttpPort.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string ServerName = "WELSAVEX Shutoko";
        public string ServerIp = "203.0.113.23";
        public int ServerHttpPort = 8081;
        public int CspMinBuild = 3044;
        public int CspLatestBuild = 4169;
        public string CspLatestName = "0.3.0-preview634";
        public string CspUrl = "https://www.patreon.com/c/example-csp-author/posts";
        public string PureLatest = "3.58";
        public string PureUrl = "https://www.patreon.com/c/example-pure-author/posts?vanity=example-pure-author";
        public string TrackId = "shuto_revival_project_beta";
        public string TrackName = "Shutoko Revival Project";
        public string TrackUrl = "https://shutokorevivalproject.com";
        public string CmZip = "https://acstuff.club/app/latest.zip";
        /// <summary>
        /// Both start equal to AppVersion, so unless the remote document supplies other values they
        /// match the running version.
        /// </summary>
        public string LatestCheckerVersion = Config.AppVersion;
        public string CheckerDownload = "https://www.drivers-club.example/join";
        public string DiscordAppId = "YOUR_DISCORD_APP_ID";
        public string LauncherVersion = Config.AppVersion;
        public string LauncherDownload = "https://www.drivers-club.example/files/WELSAVEX-Launcher.exe";
        public string CarBase = "";

        /// <summary>
        /// Replaced by Apply only when the remote list yields at least one usable server.
        /// </summary>
        public List<ServerDef> Servers = ServerDef.Defaults();
        public string FilterVersion = "1.4.1";

        /// <summary>
        /// fresh appends the current UTC time in whole seconds as a t parameter, making the URL
        /// differ on each call so a cached copy is not reused. Any network, parse or apply error is
        /// swallowed and the defaults come back with LoadedFromWeb false.
        /// </summary>
        public static Config Load(bool fresh = false) {
            Config c = new Config();
            try {
                string text = Net.GetString(ConfigUrl + "?v=" + Config.AppVersion + (fresh ? "&t=" + (DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond) : ""), 5000);
                var js = new JavaScriptSerializer();
                Dictionary<string, object> r = js.DeserializeObject(text) as Dictionary<string, object>;
                if (r != null) { c.Apply(r); c.LoadedFromWeb = true; }
            } catch { }
            // Runs after Apply, so a non-empty demo site environment value wins over the site from
            // the document.
            if (Checks.Demo) {
                string d = Environment.GetEnvironmentVariable("WELSAVEX_DEMO_SITE");
                if (!String.IsNullOrEmpty(d)) c.Site = d;
            }
            return c;
        }

        /// <summary>
        /// Each call passes the field's current value as the default, so a missing, blank or badly
        /// typed key leaves the field unchanged; keys under a shared parent such as "csp" are read
        /// as nested paths.
        /// </summary>
        void Apply(Dictionary<string, object> r) {
            Site             = Str(r, Site,             "site");
            DiscordInvite    = Str(r, DiscordInvite,    "discord_invite");
            ServerName       = Str(r, ServerName,       "server", "name");
            ServerIp         = Str(r, ServerIp,         "server", "ip");
            ServerHttpPort   = Int(r, ServerHttpPort,   "server", "http_port");
            CspMinBuild      = Int(r, CspMinBuild,      "csp", "min_build");
            CspLatestBuild   = Int(r, CspLatestBuild,   "csp", "latest_build");
            CspLatestName    = Str(r, CspLatestName,    "csp", "latest_name");
            CspUrl           = Str(r, CspUrl,           "csp", "url");
            PureLatest       = Str(r, PureLatest,       "pure", "latest");
            PureUrl          = Str(r, PureUrl,          "pure", "url");
            TrackId          = Str(r, TrackId,          "track", "id");
            TrackName        = Str(r, TrackName,        "track", "name");
            TrackUrl         = Str(r, TrackUrl,         "track", "url");
            CmZip            = Str(r, CmZip,            "content_manager", "zip");
            LatestCheckerVersion = Str(r, LatestCheckerVersion, "checker", "version");
            CheckerDownload  = Str(r, CheckerDownload,  "checker", "url");
            DiscordAppId     = Str(r, DiscordAppId,     "launcher", "discord_app_id");
            LauncherVersion  = Str(r, LauncherVersion,  "launcher", "version");
            FilterVersion    = Str(r, FilterVersion,    "filter", "version");
            LauncherDownload = Str(r, LauncherDownload, "launcher", "download");
            CarBase          = Str(r, CarBase,          "launcher", "car_base");

            // An absent or empty array keeps the current list.
            object[] sv = Dig(r, "launcher", "servers") as object[];
            if (sv != null && sv.Length > 0) {
                var list = new List<ServerDef>();
                foreach (object o in sv) {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    // Non-object entries were skipped above. Flags accept JSON true, which Str
                    // turns into "True", or the string "true"; values such as 1 or "yes" read as
                    // false.
                    ServerDef s = new ServerDef {
                        Key       = Str(d, "", "key"),
                        Name      = Str(d, "WELSAVEX", "name"),
                        Sub       = Str(d, "", "sub"),
                        Desc      = Str(d, "", "desc"),
                        Image     = Str(d, "", "image"),
                        Port      = Int(d, 0, "port"),
                        HttpPort  = Int(d, 0, "http_port"),
                        Members   = Str(d, "", "members") == "True" || Str(d, "", "members") == "true",
                        Hidden    = Str(d, "", "hidden") == "True" || Str(d, "", "hidden") == "true",
                        Soon      = Str(d, "", "soon") == "True" || Str(d, "", "soon") == "true",
                        Beta      = Str(d, "", "beta") == "True" || Str(d, "", "beta") == "true"
                    };
                    // A "Coming soon" entry has no ports until its server goes live.
                    if (s.Soon) { s.Port = 0; s.HttpPort = 0; list.Add(s); continue; }
                    // A live entry needs both ports; one with either missing or zero is dropped.
                    if (s.Port > 0 && s.HttpPort > 0) list.Add(s);
                }
                if (list.Count > 0) Servers = list;
            }
        }

        /// <summary>
        /// Returns null as soon as a level is not an object or lacks the key, and also when the
        /// final value is JSON null. With no path it returns r itself.
        /// </summary>
        static object Dig(Dictionary<string, object> r, params string[] path) {
            object cur = r;
            foreach (string p in path) {
                Dictionary<string, object> d = cur as Dictionary<string, object>;
                if (d == null || !d.TryGetValue(p, out cur)) return null;
            }
            return cur;
        }

        /// <summary>
        /// Converts with the invariant culture, so the number 8081 becomes "8081"; null, empty or
        /// whitespace-only text gives def, and other text is trimmed.
        /// </summary>
        static string Str(Dictionary<string, object> r, string def, params string[] path) {
            object v = Dig(r, path);
            string s = v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
            return String.IsNullOrWhiteSpace(s) ? def : s.Trim();
        }

        /// <summary>
        /// Numbers and numeric strings convert; non-numeric text or a value outside the int range
        /// throws inside Convert and falls back to def.
        /// </summary>
        static int Int(Dictionary<string, object> r, int def, params string[] path) {
            object v = Dig(r, path);
            if (v == null) return def;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return def; }
        }
    }

    /// <summary>
    /// Port is the game port matched by ServerByPort; HttpPort goes into join links.
    /// </summary>
    class ServerDef {
        public string Key, Name, Sub, Desc, Image;
        public int Port, HttpPort;
        public bool Members;
        public bool Hidden;
        public bool Soon;
        public bool Beta;

        /// <summary>
        /// Builds a new list on each call. The Soon entry has no ports, matching what Apply does to
        /// such entries.
        /// </summary>
        public static List<ServerDef> Defaults() {
            return new List<ServerDef> {
                new ServerDef { Key = "shutoko", Name = "SRP Heavy Traffic", Sub = "Shutoko Revival · heavy traffic", Port = 9600, HttpPort = 8081, Image = "assets/servers/srp.jpg", Desc = "Tokyo's Shutoko expressway, packed with traffic. The main WELSAVEX server." },
                new ServerDef { Key = "light", Name = "SRP Light Traffic", Sub = "Shutoko Revival · light traffic", Port = 9602, HttpPort = 8084, Image = "assets/servers/srp.jpg", Desc = "The same Shutoko map with lighter traffic, for higher speeds and more FPS." },
                new ServerDef { Key = "canyons", Name = "LA Canyons", Sub = "Golden hour · two-way traffic", Port = 9603, HttpPort = 8085, Image = "assets/servers/canyons.jpg", Desc = "Mountain roads above Los Angeles, fixed at golden hour, with light traffic coming both ways." },
                new ServerDef { Key = "misty", Name = "Misty Loch", Sub = "Highland loop · drift paddock", Port = 9605, HttpPort = 8087, Image = "assets/servers/misty.jpg", Members = true, Desc = "A highland loop road at dusk with two-way traffic, plus a drift track in the paddock." },
                new ServerDef { Key = "northpoint", Name = "Northpoint Island", Sub = "No traffic · drift cars", Port = 9606, HttpPort = 8088, Image = "assets/servers/northpoint.jpg", Members = true, Desc = "An open island map with no traffic, made for drift cars." },
                new ServerDef { Key = "ghostcity", Name = "Ghost City", Sub = "Original WELSAVEX map · coming soon", Image = "assets/servers/ghostcity.jpg", Soon = true, Desc = "Our own city at night: expressways, tunnels and a drift zone, built from scratch for WELSAVEX." },
                new ServerDef { Key = "private", Name = "Private test", Sub = "", Port = 9608, HttpPort = 8090, Hidden = true }
            };
        }
    }
}
