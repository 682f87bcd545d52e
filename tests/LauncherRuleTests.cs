/*
 * Tests the launcher's rules: Session.Detect from race.ini and the game process, the frames
 * DiscordIpc sends over the local pipe, the server list Config.Load builds, the Ini reader and
 * writer, and CarSlot's counts. The session and Discord tests borrow LauncherTests.Game and
 * FakeDiscord.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MelnoLor;
using Xunit;

// The rules the launcher rests on: the session from race.ini, the pipe's frames, the server list,
// and its INI and car-slot helpers.
public class LauncherRuleTests
{
    [Fact]
    public void SessionReadsRaceIniAndMatchesOurServers()
    {
        // Clearing first and forgetting cached car names keeps earlier tests from leaking names or
        // processes into Detect.
        Pc.Clear(); Session.ForgetCarNames();
        var cfg = new Config { ServerIp = "127.0.0.3" };
        // With no game started, Detect gives an empty Key.
        Assert.Equal("", Session.Detect(cfg).Key);
        Pc.Start("acs", LauncherTests.Game(9602, "welsavex_nissan_s15_spec_r"));
        var s = Session.Detect(cfg);
        Assert.True(s.InGame);
        // Port 9602 gives the server key light, and the model id follows the bar. For names,
        // welsavex_nissan_s15_spec_r gives Nissan S15 Spec R and vdc2_a_bb_ccc gives A BB CCC.
        Assert.Equal("light|welsavex_nissan_s15_spec_r", s.Key);
        Assert.Equal("Nissan S15 Spec R", s.CarName);
        LauncherTests.Game(9999, "vdc2_a_bb_ccc");
        s = Session.Detect(cfg);
        // An unknown port still yields a session, but with - as the server key.
        Assert.Equal("-|vdc2_a_bb_ccc", s.Key);
        Assert.Equal("A BB CCC", s.CarName);
        LauncherTests.Game(9602, active: "0");
        // Server stays null when ACTIVE is 0, and also when ServerIp differs from the IP in
        // race.ini.
        Assert.Null(Session.Detect(cfg).Server);
        Assert.Null(Session.Detect(new Config { ServerIp = "127.0.0.4" }).Server);
        Pc.Stop();
    }

    [Fact]
    public void DiscordIpcFrames()
    {
        // With no pipe server, Connect returns false instead of throwing.
        Assert.False(new DiscordIpc("1").Connect());
        using (var d = new FakeDiscord())
        {
            var ipc = new DiscordIpc("77");
            Assert.True(ipc.Connect());
            // The handshake is opcode 0 carrying protocol v 1 and the client id.
            var hs = d.Frames.Take();
            Assert.Equal(0, hs.Item1);
            Assert.Equal("1|77", hs.Item2["v"] + "|" + hs.Item2["client_id"]);
            ipc.SetActivity(new Dictionary<string, object> { ["details"] = "x" });
            var f = d.Frames.Take();
            Assert.Equal("1|SET_ACTIVITY", f.Item1 + "|" + f.Item2["cmd"]);
            var args = (Dictionary<string, object>)f.Item2["args"];
            Assert.Equal(Process.GetCurrentProcess().Id, args["pid"]);
            Assert.Equal("x", ((Dictionary<string, object>)args["activity"])["details"]);
            // The nonce has 36 characters, the length of a hyphenated GUID string.
            Assert.Equal(36, ((string)f.Item2["nonce"]).Length);
            ipc.Dispose();
            // A non-numeric client id gets the fake's refusal, so Connect returns false.
            Assert.False(new DiscordIpc("abc").Connect());
        }
    }

    [Fact]
    public void ServerListFromTheConfig()
    {
        // The bare 5 is skipped and entry b is left out. The string "true" counts as a set flag,
        // but "yes" does not.
        Site.Reset(@"{""launcher"":{""servers"":[5,{""key"":""a"",""name"":""A"",""port"":9700,""http_port"":""8700"",""members"":true,""hidden"":""true"",""beta"":""yes""},
            {""key"":""b"",""port"":9701},{""key"":""c"",""soon"":""True"",""port"":9702,""http_port"":8702}]}}");
        var c = Config.Load();
        Assert.Equal(new[] { "a", "c" }, c.Servers.Select(s => s.Key));
        var a = c.Servers[0];
        Assert.Equal(new[] { true, true, false, false }, new[] { a.Members, a.Hidden, a.Beta, a.Soon });
        Assert.Equal("WELSAVEX|0|0", c.Servers[1].Name + "|" + c.Servers[1].Port + "|" + c.Servers[1].HttpPort);
        Assert.Same(a, c.ServerByPort(9700));
        // ServerByPort(0) finds c. Port 9701 belonged only to the entry that was left out, so it
        // finds nothing.
        Assert.Same(c.Servers[1], c.ServerByPort(0));
        Assert.Null(c.ServerByPort(9701));
        Assert.Equal("acmanager://race/online/join?ip=" + c.ServerIp + "&httpPort=8700", c.JoinUriFor(a));
        // The key is URL-escaped into the s parameter: the space becomes %20 and & becomes %26.
        Assert.Equal("https://www.drivers-club.example/api/server?s=a%20b%26c", c.StatusUrlFor(new ServerDef { Key = "a b&c" }));

        // An empty list, or one with no usable entry, falls back to ServerDef.Defaults.
        foreach (var list in new[] { "[]", "[{\"key\":\"x\"}]" })
        {
            Site.Reset("{\"launcher\":{\"servers\":" + list + "}}");
            Assert.Equal(ServerDef.Defaults().Select(s => s.Key), Config.Load().Servers.Select(s => s.Key));
        }
    }

    [Fact]
    public void IniLoadSetRemoveSave()
    {
        // The input holds a comment, a key before any section, a repeated key, a line with no key,
        // and sections that differ only in case.
        var path = Pc.Write("; note\nk=before\n[A]\nx = 1\nx=2\n=bad\n[b]\ny=3\n[a]\nz=4\n", "ini", "f.ini");
        var ini = Ini.Load(path);
        // Sections and keys match ignoring case, and the first of a repeated key wins. The key
        // that sits before any section is not found under A.
        Assert.Equal(new[] { "1", "3", "4", null }, new[] { ini.Get("a", "X"), ini.Get("B", "y"), ini.Get("A", "z"), ini.Get("A", "k") });
        ini.Set("A", "X", "9");
        ini.Set("C", "n", "5");
        ini.Remove("b", "y");
        ini.Save(path);
        // Save merges [a] into [A], changes only the first x, keeps [b] even though it is now
        // empty, and appends [C]. It writes CRLF with a blank line after each section and drops
        // the comment and the sectionless key.
        Assert.Equal("[A]\r\nx=9\r\nx=2\r\nz=4\r\n\r\n[b]\r\n\r\n[C]\r\nn=5\r\n\r\n", File.ReadAllText(path));
        // The original text is kept in a backup file next to the saved one.
        Assert.StartsWith("; note\nk=before\n", File.ReadAllText(path + ".welsavex-backup"));
        // A missing file loads as empty instead of failing.
        Assert.Null(Ini.Load(path + ".missing").Get("A", "x"));
    }

    [Fact]
    public void CarSlotFreeAndMembersOnly()
    {
        // Free is Slots minus Taken, so 4 and 1 give 3. MembersOnly holds when a slot is free but
        // Usable is 0.
        Assert.Equal(new object[] { 3, true }, new object[] { new CarSlot { Slots = 4, Taken = 1 }.Free, new CarSlot { Slots = 4, Taken = 1, Usable = 0 }.MembersOnly });
        // Free does not go below 0 (2 slots with 5 taken gives 0). MembersOnly is false when no
        // slot is free or when Usable is set.
        Assert.Equal(new object[] { 0, false, false }, new object[] { new CarSlot { Slots = 2, Taken = 5 }.Free,
            new CarSlot { Slots = 4, Taken = 4 }.MembersOnly, new CarSlot { Slots = 4, Taken = 1, Usable = 2 }.MembersOnly });
    }
}
