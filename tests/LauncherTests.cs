/*
 * Runs the launcher window and Presence against a Discord pipe served inside the test by
 * FakeDiscord. The tests check the title's counts, the Rich Presence activity built from the
 * running game, and Presence's state changes. Game sets up the race.ini a session is read from,
 * and FakeDiscord queues every frame the client sends so Next can pull them in order. Each
 * Launcher or Presence is closed or stopped before its pipe server is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using MelnoLor;
using Xunit;

// Discord's local RPC pipe, served by the test: READY for a numeric client id, else a close frame
// with 4000; a reply with the nonce to each command. Frames (opcode, JSON) go into Frames.
class FakeDiscord : IDisposable
{
    /// <summary>
    /// The serving thread adds to this queue while the test thread takes from it, so it must be a
    /// blocking, thread-safe queue.
    /// </summary>
    public readonly BlockingCollection<Tuple<int, Dictionary<string, object>>> Frames = new BlockingCollection<Tuple<int, Dictionary<string, object>>>();
    /// <summary>
    /// Marked volatile so the serving thread sees Dispose's write without a lock.
    /// </summary>
    volatile bool stop;
    readonly Thread thread;

    /// <summary>
    /// The short sleep gives the thread time to create the pipe before any client tries to connect.
    /// </summary>
    public FakeDiscord() { thread = new Thread(Serve) { IsBackground = true }; thread.Start(); Thread.Sleep(200); }

    void Serve()
    {
        var js = new JavaScriptSerializer();
        // A new single-instance pipe is made for each connection, so a client that reconnects
        // after a close finds a fresh one. Any pipe error is swallowed and the loop goes round
        // again.
        while (!stop)
            using (var s = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1))
            try
            {
                s.WaitForConnection();
                var head = new byte[8];
                // Each frame starts with an 8-byte header: the opcode, then the body length, both
                // as Int32 the way BitConverter reads them. The JSON body follows. A short header
                // read ends the connection.
                while (!stop && s.Read(head, 0, 8) == 8)
                {
                    var body = new byte[BitConverter.ToInt32(head, 4)];
                    // Read may return fewer bytes than asked for, so this loops until the whole
                    // body has arrived.
                    for (int got = 0; got < body.Length; ) got += s.Read(body, got, body.Length - got);
                    var json = (Dictionary<string, object>)js.DeserializeObject(Encoding.UTF8.GetString(body));
                    int op = BitConverter.ToInt32(head, 0);
                    Frames.Add(Tuple.Create(op, json));
                    long id;
                    // Only a handshake can be refused, and only when its client_id does not parse
                    // as a long.
                    bool refused = op == 0 && !long.TryParse((string)json["client_id"], out id);
                    // A refusal goes out with opcode 2 and everything else with opcode 1. A
                    // command's reply echoes its cmd and nonce.
                    object reply = refused ? new Dictionary<string, object> { ["code"] = 4000, ["message"] = "Invalid Client ID" }
                        : op == 0 ? new Dictionary<string, object> { ["cmd"] = "DISPATCH", ["evt"] = "READY" }
                        : new Dictionary<string, object> { ["cmd"] = json["cmd"], ["nonce"] = json["nonce"] };
                    var bytes = Encoding.UTF8.GetBytes(js.Serialize(reply));
                    s.Write(BitConverter.GetBytes(refused ? 2 : 1), 0, 4);
                    s.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                    s.Write(bytes, 0, bytes.Length);
                }
            }
            catch { }
    }

    /// <summary>The next SET_ACTIVITY's activity (null for a clear).</summary>
    public Dictionary<string, object> Next(int seconds = 15)
    {
        Tuple<int, Dictionary<string, object>> f;
        // Handshake frames (opcode 0) are skipped. If no frame arrives within the time limit, the
        // test fails.
        do Assert.True(Frames.TryTake(out f, seconds * 1000), "no frame"); while (f.Item1 != 1);
        var args = (Dictionary<string, object>)f.Item2["args"];
        // A clear is sent as args with no activity, which is why this returns null.
        return args.ContainsKey("activity") ? (Dictionary<string, object>)args["activity"] : null;
    }

    public void Dispose()
    {
        stop = true;
        // Setting stop alone would leave the thread blocked in WaitForConnection, so a throwaway
        // client connects to release it.
        try { using (var c = new NamedPipeClientStream(".", "discord-ipc-0")) c.Connect(500); } catch { }
        // The join is bounded so a stuck server thread cannot hang the test run.
        thread.Join(2000);
    }
}

// The launcher: the check embedded on its config, and Discord Rich Presence from the running game.
public class LauncherTests
{
    internal static string Game(int port, string car = "gue_bmw_e36_drift", string active = "1")
    {
        Pc.Write("[RACE]\nMODEL=" + car + "\n[REMOTE]\nACTIVE=" + active + "\nSERVER_IP=127.0.0.3\nSERVER_PORT=" + port + "\n", "Assetto Corsa", "cfg", "race.ini");
        return Pc.Path("Steam", "steamapps", "common", "assettocorsa");
    }

    [Fact]
    public void LauncherHostsTheCheckOnItsConfigAndShowsItsCounts()
    {
        Pc.Clear(); Site.Reset("{\"checker\":{\"version\":\"9.0\"},\"track\":{\"id\":\"srp\"}}");
        var l = Ui.Run(() => { var x = new Launcher(); x.Show(); return x; });
        var m = Ui.Run(() => Ui.All<MainForm>(l).Single());
        // The title settles asynchronously, so the test waits for both the Discord state and the
        // full count of 10 before reading it.
        Ui.Wait(() => Ui.Run(() => l.Text).EndsWith("Discord: NoDiscord") && Ui.Run(() => m.TotalCount) == 10);
        Assert.Equal("WELSAVEX  ·  0 of 10 ready  ·  5 to sort  ·  Discord: NoDiscord", Ui.Run(() => l.Text));
        Assert.True(m.Embedded);
        // Only one request for checker.json is made, so the embedded check uses the launcher's
        // config.
        Assert.Equal(1, Site.Count("/setup/checker.json"));
        // Neither JOIN ANYWAY nor the download prompt is visible, even though the config names
        // checker 9.0.
        Assert.False(Ui.Run(() => Ui.Button(m, "JOIN ANYWAY").Visible || Ui.Button(m, "New version: download").Visible));
        Ui.Run(() => l.Close());
    }

    [Fact]
    public void RichPresenceShowsTheServerAndCarThenClears()
    {
        Pc.Clear(); Session.ForgetCarNames();
        // App id 123 is numeric, so the fake accepts the handshake.
        Site.Reset("{\"server\":{\"ip\":\"127.0.0.3\"},\"launcher\":{\"discord_app_id\":\"123\"}}");
        var ac = Game(9600, "my_car");
        // The name in ui_car.json, escaped quotes included, is used instead of a name made from
        // the model id.
        Pc.Write("{ \"name\": \"My \\\"Car\\\"\" }", "Steam", "steamapps", "common", "assettocorsa", "content", "cars", "my_car", "ui", "ui_car.json");
        var game = Pc.Start("acs", ac);
        using (var d = new FakeDiscord())
        {
            var l = Ui.Run(() => { var x = new Launcher(); x.Show(); return x; });
            var a = d.Next();
            Assert.Equal("SRP Heavy Traffic", a["details"]);
            Assert.Equal("My \"Car\"", a["state"]);
            // start is the game process's start time in Unix seconds.
            Assert.Equal((long)(game.StartTime.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds, Convert.ToInt64(((Dictionary<string, object>)a["timestamps"])["start"]));
            var assets = (Dictionary<string, object>)a["assets"];
            Assert.Equal("https://www.drivers-club.example/assets/servers/srp.jpg", assets["large_image"]);
            Assert.Equal("https://www.drivers-club.example/assets/discord/rp-welsavex.png", assets["small_image"]);
            Assert.Equal(new[] { "Join WELSAVEX|https://www.drivers-club.example/join", "Live servers|https://www.drivers-club.example/server" },
                ((object[])a["buttons"]).Cast<Dictionary<string, object>>().Select(b => b["label"] + "|" + b["url"]));
            Ui.Wait(() => Ui.Run(() => l.Text).EndsWith("Discord: Showing"));
            Ui.Run(() => l.Close());
            // Closing the launcher sends a clear, which Next returns as null.
            Assert.Null(d.Next());
        }
        Pc.Stop();
    }

    [Fact]
    public void PresenceBranches()
    {
        Pc.Clear(); Session.ForgetCarNames();
        var cfg = new Config { ServerIp = "127.0.0.3", DiscordAppId = "123" };
        var ac = Game(9608);
        Pc.Start("acs", ac);
        var p = new Presence(() => cfg);
        using (var d = new FakeDiscord())
        {
            p.Start();
            var a = d.Next();
            // With port 9608 the details read Private test server. The generic image fills
            // large_image, and no small_image is sent.
            Assert.Equal("Private test server", a["details"]);
            Assert.Equal("BMW E36 Drift", a["state"]);
            Assert.Equal("https://www.drivers-club.example/assets/discord/rp-welsavex.png", ((Dictionary<string, object>)a["assets"])["large_image"]);
            Assert.False(((Dictionary<string, object>)a["assets"]).ContainsKey("small_image"));
            // Turning discord_car off resends the activity without state.
            State.SetFlag("discord_car", false);
            Assert.False(d.Next().ContainsKey("state"));
            // ACTIVE=0 ends the session, so a clear follows and Presence goes Idle.
            Game(9608, active: "0");
            Assert.Null(d.Next());
            Ui.Wait(() => p.Now == Presence.State.Idle, 5);
            // Turning discord_status off gives Off. An empty app id then gives NoAppId, and a
            // non-numeric one is refused by the fake, giving NoDiscord.
            State.SetFlag("discord_status", false);
            Ui.Wait(() => p.Now == Presence.State.Off, 10);
            cfg.DiscordAppId = "";
            State.SetFlag("discord_status", true);
            Ui.Wait(() => p.Now == Presence.State.NoAppId, 10);
            cfg.DiscordAppId = "not-a-number";
            Ui.Wait(() => p.Now == Presence.State.NoDiscord, 10);
            Ui.Wait(() => d.Frames.Count(f => f.Item1 == 0) >= 2, 20);   // refused again: it tries each tick
            p.Stop();
        }
        State.SetFlag("discord_car", true);
        cfg.DiscordAppId = "123";
        // With the pipe server disposed, even a valid app id cannot connect, so the new Presence
        // reports NoDiscord.
        p = new Presence(() => cfg);
        p.Start();
        Ui.Wait(() => p.Now == Presence.State.NoDiscord, 10);
        p.Stop();
        Pc.Stop();
    }
}
