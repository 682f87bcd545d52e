using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using MelnoLor;
using Xunit;

// The ten checks, each branch prepared on the player's PC under HOME, run through Checks.All.
public class CheckTests
{
    static string Badge(string key, Config cfg = null) { return Pc.Check(cfg)[key].Badge; }

    /// <summary>Runs a button's Act on the UI thread; gives the last box it showed (of "Couldn't open:", the URL).</summary>
    static string Press(CheckResult r, string text)
    {
        Ui.TakeBoxes();
        Ui.Run(() => r.Actions.First(a => a.Text == text).Run());
        var box = Ui.TakeBoxes().LastOrDefault();
        return box != null && box.StartsWith("Couldn't open:\n") ? box.Split('\n')[1] : box;
    }

    static string Steam()
    {
        var steam = Path.GetDirectoryName(Pc.Write("", "Steam", "steam.exe"));
        Pc.Reg(@"Software\Valve\Steam", "SteamPath", steam);
        return steam;
    }

    /// <summary>Steam, AC in its library, started once; gives AC's folder.</summary>
    static string Ac()
    {
        Steam();
        Directory.CreateDirectory(Pc.Path("Assetto Corsa"));
        return Path.GetDirectoryName(Pc.Write("", "Steam", "steamapps", "common", "assettocorsa", "acs.exe"));
    }

    [Fact]
    public void DiscordApp()
    {
        Pc.Clear();
        var r = Pc.Check()["discord_app"];
        Assert.Equal("NOT FOUND", r.Badge);
        Assert.Equal("https://discord.com/download", Press(r, "Get Discord"));
        Pc.Write("", ".local/share/DiscordCanary/Update.exe");
        Assert.Equal("Installed.", Pc.Check()["discord_app"].Detail);
        Pc.Clear();
        Pc.Start("DiscordPTB");
        Assert.Equal("Installed and running.", Pc.Check()["discord_app"].Detail);
        Pc.Stop();
    }

    [Fact]
    public void InTheWelsavexDiscordThroughItsRow()
    {
        Pc.Clear(); Site.Reset("{\"discord_invite\":\"https://drivers-club.example/inv\"}"); Ui.TakeBoxes();
        var f = Ui.Run(() => { var m = new MainForm(); m.Show(); return m; });
        Func<CheckRow> row = () => Ui.Run(() => Ui.All<CheckRow>(f).First(x => x.Def.Key == "discord_welsavex"));
        Ui.Wait(() => Ui.Run(() => f.TotalCount) == 10);
        Assert.Equal("CONFIRM", row().Result.Badge);
        Ui.Click(row(), "Join WELSAVEX Discord");
        Assert.StartsWith("Couldn't open:\nhttps://drivers-club.example/inv\n", Ui.NextBox());
        Ui.Click(row(), "I'm in");
        Ui.Wait(() => Ui.Run(() => row().Result.Badge) == "READY");
        Assert.Equal("Open Discord", row().Result.Actions.Single().Text);
        Assert.Contains("discord_joined=1", File.ReadAllText(Pc.Path(".config", "WELSAVEX", "setup-check.ini")));
        Ui.Run(() => f.Close());
    }

    [Fact]
    public void SteamInstalledRunningSignedIn()
    {
        Pc.Clear();
        var r = Pc.Check()["steam"];
        Assert.Equal("MISSING", r.Badge);
        Assert.Equal("https://store.steampowered.com/about/", Press(r, "Get Steam"));
        Steam();
        Assert.Equal("Installed. It will open when you drive.", Pc.Check()["steam"].Detail);
        Pc.Start("steam");
        Assert.Equal("Installed and running. Sign in before you drive.", Pc.Check()["steam"].Detail);
        Pc.Reg(@"Software\Valve\Steam\ActiveProcess", "ActiveUser", 5);
        Assert.Equal("Installed, running and signed in.", Pc.Check()["steam"].Detail);
        Pc.Stop();
    }

    [Fact]
    public void SteamLinkedAsksTheSite()
    {
        Pc.Clear(); Site.Reset();
        Assert.Equal("WAITING", Badge("steam_link"));
        var steam = Steam();
        Assert.Equal("SIGN IN", Badge("steam_link"));
        Pc.Write("\"users\"\n{\n\t\"76561197960265730\"\n\t{\n\t\t\"PersonaName\"\t\t\"Kei\"\n\t\t\"MostRecent\"\t\t\"1\"\n\t}\n}\n", "Steam", "config", "loginusers.vdf");
        var answers = new Dictionary<string, string> {
            { "{\"linked\":false}", "NOT LINKED" }, { "{\"linked\":true}", "NO DISCORD" }, { "{\"linked\":true,\"discord\":true}", "LINKED" },
            { "{\"linked\":true,\"discord\":true,\"crew\":true}", "CREW" }, { "[true]", "OFFLINE" }, { "{\"discord\":true}", "OFFLINE" } };
        foreach (var a in answers)
        {
            Site.Routes["/api/steam-check"] = a.Key;
            var r = Pc.Check()["steam_link"];
            Assert.Equal(a.Value, r.Badge);
            if (a.Value == "LINKED") Assert.Equal("https://www.drivers-club.example/account", Press(r, "Get Crew"));
            if (a.Value == "NOT LINKED") Assert.StartsWith("Steam account \"Kei\" isn't linked", r.Detail);
        }
        Assert.Contains("/api/steam-check?id=76561197960265730", Site.Asked);
        Site.Reset();
        Assert.Equal("OFFLINE", Badge("steam_link"));
    }

    [Fact]
    public void AssettoCorsaAndFindMyFolder()
    {
        Pc.Clear();
        var r = Pc.Check()["ac"];
        Assert.Equal("MISSING", r.Badge);
        Pc.Reg(@"Software\Valve\Steam\Apps\244210", "Installed", 0);
        Assert.Equal("NOT INSTALLED", Badge("ac"));

        // Find my AC folder: a folder without acs.exe is refused, its parent with assettocorsa is taken.
        var ac = Path.GetDirectoryName(Pc.Write("", "Games", "assettocorsa", "acs.exe"));
        Ui.Folder = Pc.Path("Games", "assettocorsa", "content");
        Directory.CreateDirectory(Ui.Folder);
        Assert.StartsWith("That folder doesn't have acs.exe in it.", Press(r, "Find my AC folder"));
        Ui.Folder = Pc.Path("Games");
        Assert.Equal("Pick your assettocorsa folder (the one with acs.exe in it).", Press(r, "Find my AC folder"));
        Assert.Equal(ac, State.Get("ac_path"));
        r = Pc.Check()["ac"];
        Assert.Equal("RUN ONCE", r.Badge);
        Assert.Equal("steam://rungameid/244210", Press(r, "Launch AC"));
        Directory.CreateDirectory(Pc.Path("Assetto Corsa"));
        Assert.Equal("Installed at " + ac, Pc.Check()["ac"].Detail);
    }

    [Fact]
    public void ContentManagerFoundByHandlerExeOrDataFolder()
    {
        Pc.Clear();
        var r = Pc.Check()["cm"];
        Assert.Equal("MISSING", r.Badge);
        Assert.Equal(new Config().CmZip, Press(r, "Download"));
        Directory.CreateDirectory(Pc.Path(".local/share/AcTools Content Manager"));
        Assert.Equal("OPEN IT", Badge("cm"));
        Assert.Equal("Install it for me", Pc.Check()["cm"].Actions[0].Text);

        var exe = Pc.Cm(".local/share/Programs/Content Manager/Content Manager.exe");
        Assert.Equal("Open Content Manager", Pc.Check()["cm"].Actions.Single().Text);
        Assert.Equal(exe, Checks.F.CmExe);
        Pc.Reg(@"Software\Classes\acmanager\shell\open\command", "", "\"" + exe + "\" \"%1\"");
        r = Pc.Check()["cm"];
        Assert.Equal("Installed (v1.2.3.4).", r.Detail);
        Assert.True(Checks.F.CmProtocol);

        // A running copy is found by its process.
        Pc.Clear();
        var p = Pc.Start("Content Manager", Pc.Path("Elsewhere"));
        Assert.Equal("OPEN IT", Badge("cm"));
        Assert.Equal(Pc.Path("Elsewhere", "Content Manager"), State.Get("cm_path"));
        Pc.Stop();
    }

    [Fact]
    public void InstallItForMeUnpacksContentManagerIntoLocalAppData()
    {
        Pc.Clear(); Ui.TakeBoxes();
        Site.Reset("{\"content_manager\":{\"zip\":\"https://www.drivers-club.example/files/cm.zip\"}}");
        var zip = Path.Combine(Pc.Path("zip"), "cm.zip");
        Pc.Cm("zip", "in", "CM", "Content Manager.exe");
        Pc.Write("x", "zip", "in", "CM", "Data", "a.txt");
        ZipFile.CreateFromDirectory(Pc.Path("zip", "in"), zip);
        Site.Files["/files/cm.zip"] = File.ReadAllBytes(zip);
        var f = Ui.Run(() => { var m = new MainForm(); m.Show(); return m; });
        Ui.Wait(() => Ui.Run(() => f.TotalCount) == 10);
        Ui.Click(f, "Install it for me");
        Assert.StartsWith("Content Manager is installed and opening now", Ui.NextBox());
        var exe = Pc.Path(".local/share/Programs/Content Manager/Content Manager.exe");
        Assert.Equal(exe, State.Get("cm_path"));
        Assert.Equal("x", File.ReadAllText(Pc.Path(".local/share/Programs/Content Manager/Data/a.txt")));
        Ui.Wait(() => File.Exists(Pc.Path("cm-args")));
        Ui.Wait(() => Ui.Run(() => Ui.All<CheckRow>(f).First(x => x.Def.Key == "cm").Result.Badge) == "OPEN IT");

        Pc.Clear(); Site.Files.Clear();
        Ui.Click(f, "Check again");
        Ui.Wait(() => Ui.Run(() => Ui.All<CheckRow>(f).First(x => x.Def.Key == "cm").Result.Badge) == "MISSING");
        Ui.Click(f, "Install it for me");
        Assert.StartsWith("Couldn't install Content Manager automatically:", Ui.NextBox());
        Ui.Wait(() => Ui.Run(() => Ui.All<CheckRow>(f).First(x => x.Def.Key == "cm").Result.Badge) == "MISSING");
        Ui.Run(() => f.Close());
    }

    [Fact]
    public void CspPureAndTrack()
    {
        Pc.Clear();
        var cfg = new Config { CspMinBuild = 3000, CspLatestBuild = 4000, PureLatest = "2.0", TrackId = "srp" };
        var w = Pc.Check(cfg);
        Assert.Equal(new[] { "WAITING", "WAITING", "WAITING" }, new[] { w["csp"].Badge, w["pure"].Badge, w["track"].Badge });
        var ac = Ac();
        w = Pc.Check(cfg);
        Assert.Equal(new[] { "MISSING", "MISSING", "MISSING" }, new[] { w["csp"].Badge, w["pure"].Badge, w["track"].Badge });
        Assert.Equal(cfg.CspUrl, Press(w["csp"], "Get newest CSP"));
        Assert.Equal(cfg.PureUrl, Press(w["pure"], "Get Pure"));
        Assert.Equal(cfg.TrackUrl, Press(w["track"], "Get the map"));

        var manifest = Pc.Write("[VERSION]\nSHADERS_PATCH=0.2.0\nSHADERS_PATCH_BUILD=2999\n", ac, "extension", "config", "data_manifest.ini");
        Assert.Equal("TURNED OFF", Badge("csp", cfg));
        File.WriteAllText(Path.Combine(ac, "dwrite.dll"), "");
        Assert.Equal("TOO OLD", Badge("csp", cfg));
        File.WriteAllText(manifest, "SHADERS_PATCH=0.2.5\nSHADERS_PATCH_BUILD=3999\n");
        Assert.Equal("UPDATE", Badge("csp", cfg));
        File.WriteAllText(manifest, "SHADERS_PATCH=0.3.0\nSHADERS_PATCH_BUILD=4000\n");
        Assert.Equal("v0.3.0 (build 4000). That's the newest.", Pc.Check(cfg)["csp"].Detail);
        File.WriteAllText(manifest, "nothing here");
        Assert.Equal("vunknown. That's the newest.", Pc.Check(cfg)["csp"].Detail);

        var pure = Pc.Write("[X]\nversion = 1.9\n", ac, "extension", "weather", "pure", "manifest.ini");
        Assert.Equal("UPDATE", Badge("pure", cfg));
        File.WriteAllText(pure, "VERSION=2.0");
        Assert.Equal("Pure 2.0 installed.", Pc.Check(cfg)["pure"].Detail);

        Directory.CreateDirectory(Path.Combine(ac, "content", "tracks", "srp"));
        Assert.Equal("Installed.", Pc.Check(cfg)["track"].Detail);
        Pc.Write("{ \"name\": \"SRP\", \"version\": \"0.9.3\" }", ac, "content", "tracks", "srp", "ui", "layout", "ui_track.json");
        Assert.Equal("Installed (v0.9.3).", Pc.Check(cfg)["track"].Detail);
    }

    [Fact]
    public void FpsSettingsApplyAndUndo()
    {
        Pc.Clear();
        Assert.Equal("WAITING", Badge("fps"));
        var ac = Ac();
        Pc.Write("", ac, "extension", "config", "data_manifest.ini");
        var r = Pc.Check()["fps"];
        Assert.Equal("OPTIONAL", r.Badge);
        Assert.Contains("Right now 10 cars", r.Detail);
        Pc.Write("[PERFORMANCE]\nCARS_WITH_LIGHTS=4\n", ac, "extension", "config", "lighting_fx.ini");
        Assert.Equal("READY", Badge("fps"));
        var user = Pc.Write("[BASIC]\r\nENABLED=1\r\n[PERFORMANCE]\r\nCARS_WITH_LIGHTS=8 ; many\r\nOTHER=2\r\n", "Assetto Corsa", "cfg", "extension", "lighting_fx.ini");
        var before = File.ReadAllText(user);
        r = Pc.Check()["fps"];
        Assert.Contains("Right now 8 cars", r.Detail);

        Pc.Start("acs_x86");
        Assert.Equal("Close Assetto Corsa first, then press the button again.", Press(r, "Apply WELSAVEX FPS settings"));
        Assert.Equal(before, File.ReadAllText(user));
        Pc.Stop();
        Assert.Null(Press(r, "Apply WELSAVEX FPS settings"));
        Assert.Equal("[BASIC]\r\nENABLED=1\r\n[PERFORMANCE]\r\nCARS_WITH_LIGHTS=5\r\nOTHER=2\r\nENABLE_REFLECTION_LIGHT=0\r\n", File.ReadAllText(user));
        r = Pc.Check()["fps"];
        Assert.Equal("READY", r.Badge);
        Pc.Start("acs");
        Assert.Equal("Close Assetto Corsa first, then press the button again.", Press(r, "Undo"));
        Pc.Stop();
        Press(r, "Undo");
        Assert.Equal(before, File.ReadAllText(user));
        Assert.Equal("OPTIONAL", Badge("fps"));

        // No file before: Apply makes one with a .none marker, Undo removes it.
        File.Delete(user);
        File.Delete(Path.Combine(ac, "extension", "config", "lighting_fx.ini"));
        Press(Pc.Check()["fps"], "Apply WELSAVEX FPS settings");
        Assert.True(File.Exists(user + ".before_welsavex.none"));
        Press(Pc.Check()["fps"], "Undo");
        Assert.False(File.Exists(user) || File.Exists(user + ".before_welsavex.none"));
    }
}
