using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MelnoLor;
using Xunit;

// The setup checker's jobs, through its window as the program runs it.
public class CheckerTests
{
    static MainForm Open(string config = null, string server = null)
    {
        Pc.Clear(); Site.Reset(config); Ui.TakeBoxes();
        if (server != null) Site.Routes["/api/server"] = server;
        var f = Ui.Run(() => { var m = new MainForm(); m.Show(); return m; });
        Ui.Wait(() => Ui.Run(() => f.TotalCount) == 10 && Site.Count("/api/server") == 1);
        return f;
    }

    static void Close(MainForm f) { Ui.Run(() => f.Close()); }

    static CheckRow Row(MainForm f, string key) { return Ui.Run(() => Ui.All<CheckRow>(f).First(r => r.Def.Key == key)); }

    [Fact]
    public void StartShowsTenChecksAndTheirResults()
    {
        Pc.Clear(); Site.Reset("{\"track\":{\"id\":\"srp\"}}");
        Pc.Write("", ".local/share/Discord/Update.exe");
        var f = Ui.Run(() => { var m = new MainForm(); m.Show(); return m; });
        Ui.Wait(() => Ui.Run(() => f.TotalCount) == 10);
        var rows = Ui.Run(() => Ui.All<CheckRow>(f).ToList());
        Assert.Equal(new[] { "discord_app", "discord_welsavex", "steam", "steam_link", "ac", "cm", "csp", "pure", "track", "fps" }, rows.Select(r => r.Def.Key));
        Assert.Equal(1, Site.Count("/setup/checker.json?v=2.1.13"));
        Assert.Equal("READY", Ui.Run(() => rows[0].Result.Badge));
        Assert.Equal("MISSING", Ui.Run(() => rows[2].Result.Badge));
        Assert.Equal(1, Ui.Run(() => f.ReadyCount));
        Assert.Equal(5, Ui.Run(() => f.BlockerCount));
        Assert.Equal("JOIN ANYWAY", Ui.Button(f, "JOIN ANYWAY").Text);
        Close(f);

        // The site can't be had: the defaults stand and the checks still run.
        Pc.Clear(); Site.Reset();
        f = Ui.Run(() => { var m = new MainForm(); m.Show(); return m; });
        Ui.Wait(() => Ui.Run(() => f.TotalCount) == 10);
        Assert.Equal("NOT FOUND", Row(f, "discord_app").Result.Badge);
        Close(f);
    }

    [Fact]
    public void ServerPillReadsTheStatusOfTheConfiguredSite()
    {
        var f = Open(null, "{\"online\":true,\"players\":3,\"playerSlots\":20}");
        ServerStatus status = null;
        Ui.Wait(() => (status = Ui.Run(() => (ServerStatus)typeof(MainForm).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f))).Known);
        Assert.True(status.Known && status.Online);
        Assert.Equal(3, status.Players);
        Assert.Equal(20, status.Slots);
        Close(f);
    }

    [Fact]
    public void UpdateButtonShowsForANewerCheckerAndOpensItsPage()
    {
        var f = Open("{\"checker\":{\"version\":\"2.1.14\",\"url\":\"https://www.drivers-club.example/new\"}}");
        var b = Ui.Button(f, "New version: download");
        Assert.True(Ui.Run(() => b.Visible));
        Ui.Click(f, "New version: download");
        Assert.Equal("Couldn't open:\nhttps://www.drivers-club.example/new", Ui.NextBox().Split(new[] { "\n\n" }, StringSplitOptions.None)[0]);
        Close(f);

        f = Open("{\"checker\":{\"version\":\"2.1.13\"}}");
        Assert.False(Ui.Run(() => Ui.Button(f, "New version: download").Visible));
        Close(f);
    }

    [Fact]
    public void CheckAgainAndActivationRunTheChecksAgain()
    {
        var f = Open();
        Assert.Equal("NOT FOUND", Row(f, "discord_app").Result.Badge);
        Pc.Write("", ".local/share/Discord/Update.exe");
        Ui.Click(f, "Check again");
        Ui.Wait(() => Ui.Run(() => Row(f, "discord_app").Result.Badge) == "READY");

        Pc.Write("", ".local/share/Discord/Update.exe"); File.Delete(Pc.Path(".local/share/Discord/Update.exe"));
        Thread.Sleep(3200);
        Ui.Run(() => typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { EventArgs.Empty }));
        Ui.Wait(() => Ui.Run(() => Row(f, "discord_app").Result.Badge) == "NOT FOUND");
        Close(f);
    }

    [Fact]
    public void GetHelpOpensTheDiscordInvite()
    {
        var f = Open("{\"discord_invite\":\"https://drivers-club.example/help-invite\"}");
        Ui.Click(f, "Get help");
        Assert.StartsWith("Couldn't open:\nhttps://drivers-club.example/help-invite\n", Ui.NextBox());
        Close(f);
    }

    [Fact]
    public void JoinAsksFirstThenUsesContentManager()
    {
        var f = Open("{\"server\":{\"ip\":\"127.0.0.2\",\"http_port\":9000}}");
        Ui.Answer = DialogResult.No;
        Ui.Click(f, "JOIN ANYWAY");
        var ask = Ui.NextBox();
        Assert.Contains("  - Steam\n  - Assetto Corsa\n  - Content Manager\n  - Custom Shaders Patch (CSP)\n  - Shutoko Revival Project (map)\n", ask);
        Thread.Sleep(500);
        Assert.Empty(Ui.TakeBoxes());

        Ui.Answer = DialogResult.Yes;
        Ui.Click(f, "JOIN ANYWAY");
        Ui.NextBox();
        Assert.StartsWith("Content Manager is needed to join.", Ui.NextBox());

        // Only the exe is known: it starts with the link.
        var cm = Pc.Cm("CM", "Content Manager.exe");
        State.Set("cm_path", cm);
        Ui.Click(f, "Check again");
        Ui.Wait(() => Ui.Run(() => Row(f, "cm").Result.Badge) == "OPEN IT");
        Ui.Click(f, "JOIN ANYWAY");
        Ui.NextBox();
        Ui.Wait(() => File.Exists(Pc.Path("cm-args")));
        Assert.Equal("acmanager://race/online/join?ip=127.0.0.2&httpPort=9000", File.ReadAllText(Pc.Path("cm-args")));

        // The acmanager:// handler is registered: the link goes to it.
        Pc.Reg(@"Software\Classes\acmanager\shell\open\command", "", "\"" + cm + "\" \"%1\"");
        Ui.Click(f, "Check again");
        Ui.Wait(() => Ui.Run(() => Row(f, "cm").Result.Badge) == "READY");
        Ui.Click(f, "JOIN ANYWAY");
        Ui.NextBox();
        Assert.StartsWith("Couldn't open:\nacmanager://race/online/join?ip=127.0.0.2&httpPort=9000\n", Ui.NextBox());
        Ui.Answer = DialogResult.OK;
        Close(f);
    }

    [Theory]
    [InlineData("-demo")]
    [InlineData("-shot")]
    public void DemoAndShotCopiesSaveAPictureOfTheWindow(string suffix)
    {
        Site.Reset();
        var dir = Path.Combine(Path.GetTempPath(), "welsavex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "WELSAVEX-Setup" + suffix + ".exe");
        File.Copy(typeof(MainForm).Assembly.Location, exe);
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = dir;
        psi.EnvironmentVariables["WELSAVEX_DEMO_SITE"] = Site.Root + "demo";
        using (var p = Process.Start(psi))
        {
            try { Ui.Wait(() => File.Exists(Path.Combine(dir, "WELSAVEX-Setup" + suffix + ".png")), 60); }
            finally { p.Kill(); }
        }
        // Only the demo takes its site from WELSAVEX_DEMO_SITE.
        Assert.Equal(suffix == "-demo" ? 1 : 0, Site.Count("/demo/api/server"));
    }
}
