using System;
using System.Collections.Generic;
using System.Threading;

namespace MelnoLor
{
    /// <summary>
    /// Drives Discord Rich Presence from what the sim is actually doing. A background poller
    /// (not the UI thread) checks for the game about every 5s.
    ///
    /// The toggle is the state flag "discord_status"; "discord_car" controls whether the car is shown.
    /// </summary>
    internal class Presence
    {
        /// <summary>
        /// Off means the toggle is off. NoDiscord means the connect failed. Idle means connected
        /// with nothing to show.
        /// </summary>
        public enum State { Off, NoAppId, NoDiscord, Idle, Showing }

        private readonly Func<Config> cfg;
        private DiscordIpc ipc;
        private string ipcAppId, lastSent;
        private Thread thread;
        private volatile bool stop;
        private readonly object gate = new object();   // a tick and Stop never use the connection at once
        /// <summary>
        /// Written by the poller thread and read from other threads, hence volatile.
        /// </summary>
        public volatile State Now = State.Idle;
        public volatile Session Current = new Session();
        /// <summary>
        /// Raised on the poller thread, not the UI thread.
        /// </summary>
        public event Action Changed;

        public Presence(Func<Config> cfg) { this.cfg = cfg; }

        public void Start()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "WELSAVEX presence" };
            thread.Start();
        }

        public void Stop()
        {
            stop = true;
            lock (gate)   // waits for a tick under way; none starts after it
            {
                try { if (ipc != null && ipc.Connected) ipc.SetActivity(null); } catch { }   // clear on a clean exit
                ipc?.Dispose();
            }
        }

        /// <summary>
        /// Null never equals a key or "", so the next tick always resends or clears.
        /// </summary>
        public void Poke() => lastSent = null;                 // force a re-assert on the next tick

        private void Loop()
        {
            while (!stop)
            {
                var before = Now; var beforeKey = Current?.Key;
                // A failure drops the pipe and forgets what was sent, so the next tick reconnects
                // and resends.
                lock (gate) { if (stop) break; try { Tick(); } catch { ipc?.Dispose(); lastSent = null; } }
                // Fires only when the state or session key changed. Handler exceptions are
                // swallowed so they cannot end the loop.
                if (before != Now || beforeKey != Current?.Key) { try { Changed?.Invoke(); } catch { } }
                for (int i = 0; i < 10 && !stop; i++) Thread.Sleep(500);          // ≤5s poll, stop-responsive
            }
        }

        private void Tick()
        {
            var c = cfg();
            var s = Session.Detect(c);
            Current = s;

            // Detection runs before this check, so Current stays fresh even while presence is off.
            if (!MelnoLor.State.Flag("discord_status", true))
            { ClearIfConnected(); Now = State.Off; return; }

            if (string.IsNullOrWhiteSpace(c.DiscordAppId)) { Now = State.NoAppId; return; }
            // A changed app id also forces a fresh connection.
            if (ipc == null || !ipc.Connected || ipcAppId != c.DiscordAppId)
            {
                ipc?.Dispose();
                ipc = new DiscordIpc(c.DiscordAppId);
                ipcAppId = c.DiscordAppId; lastSent = null;
                if (!ipc.Connect()) { Now = State.NoDiscord; return; }            // Discord not running — retry in 5s
            }

            // An empty lastSent marks a cleared card, so the clear is sent once, not every tick.
            if (!s.InGame || s.Server == null) { if (lastSent != "") { ipc.SetActivity(null); lastSent = ""; } Now = State.Idle; return; }

            // Show the car as the card's "state" line.
            bool showCar = MelnoLor.State.Flag("discord_car", true);

            // For example "A|x|True|<ticks>". Any change here resends the whole activity.
            var key = s.Key + "|" + showCar + "|" + s.Started.Ticks;   // Started changes when we notice the game late ⇒ refresh the clock
            if (key != lastSent) { ipc.SetActivity(Build(c, s, showCar)); lastSent = key; }
            Now = State.Showing;
        }

        private void ClearIfConnected()
        {
            try { if (ipc != null && ipc.Connected && lastSent != "") { ipc.SetActivity(null); lastSent = ""; } } catch { }
        }

        private static string Clip(string s, int max)
            => s == null ? null : (s.Length <= max ? s : s.Substring(0, max - 1) + "…");          // Discord's limit is 128

        private static Dictionary<string, object> Build(Config c, Session s, bool showCar)
        {
            // Only reached when Server is non-null.
            var sv = s.Server;
            // Seconds since the Unix epoch. Started is already UTC.
            long unix = (long)(s.Started - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            var act = new Dictionary<string, object>
            {
                ["type"] = 0,                                                                    // Playing
                ["details"] = Clip(sv.Hidden ? "Private test server" : sv.Name, 128),
                ["timestamps"] = new Dictionary<string, object> { ["start"] = unix },           // ⇒ elapsed clock on the card
                ["instance"] = false,
            };
            if (showCar && !string.IsNullOrEmpty(s.CarName)) act["state"] = Clip(s.CarName, 128);

            var assets = new Dictionary<string, object>
            {
                ["large_image"] = c.Url((sv.Hidden || string.IsNullOrEmpty(sv.Image)) ? "assets/discord/rp-welsavex.png" : sv.Image),
                ["large_text"] = Clip(sv.Hidden ? "Night Shift Drift Club" : sv.Name + " · Night Shift Drift Club", 128),
            };
            // The small badge is added only when the large image is the server's own, since
            // otherwise the large image is already the default one.
            if (!sv.Hidden && !string.IsNullOrEmpty(sv.Image))
            {
                assets["small_image"] = c.Url("assets/discord/rp-welsavex.png");
                assets["small_text"] = "drift-club.example";                  // small badge so the club brand is still on the card
            }
            act["assets"] = assets;
            act["buttons"] = new object[] {
                new Dictionary<string, object> { ["label"] = "Join WELSAVEX", ["url"] = c.Url("join") },
                new Dictionary<string, object> { ["label"] = "Live servers", ["url"] = c.Url("server") },
            };
            return act;
        }

    }
}
