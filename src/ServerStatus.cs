/*
 * Fetches a server's JSON status into player counts and a driver list, returning a default status
 * instead of throwing when anything fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace MelnoLor {
    class ServerStatus {
        public bool Known;
        public bool Online;
        /// <summary>
        /// -1 means the status gave no player count.
        /// </summary>
        public int Players = -1;
        public int Slots;
        public List<Driver> Drivers = new List<Driver>();

        public static ServerStatus Fetch(string url) {
            ServerStatus s = new ServerStatus();
            try {
                string text = Net.GetString(url, 7000);
                var js = new JavaScriptSerializer();
                Dictionary<string, object> r = js.DeserializeObject(text) as Dictionary<string, object>;
                if (r == null) return s;
                // Set before any field is read, so a field that later fails to convert ends the
                // parse but leaves Known true with whatever was filled so far.
                s.Known = true;
                object o;
                // Only a real JSON true counts; the string "true" leaves Online false.
                s.Online = r.TryGetValue("online", out o) && (o is bool) && (bool)o;
                if (r.TryGetValue("players", out o)) s.Players = Convert.ToInt32(o, CultureInfo.InvariantCulture);
                if (r.TryGetValue("playerSlots", out o)) s.Slots = Convert.ToInt32(o, CultureInfo.InvariantCulture);
                if (r.TryGetValue("drivers", out o)) {
                    object[] arr = o as object[];
                    if (arr != null) foreach (object d in arr) {
                        Dictionary<string, object> dd = d as Dictionary<string, object>;
                        if (dd == null) continue;
                        object nm, car;
                        // A driver entry lacking a name or car gets empty text for it.
                        s.Drivers.Add(new Driver {
                            Name = Convert.ToString(dd.TryGetValue("name", out nm) ? nm : ""),
                            Car  = Convert.ToString(dd.TryGetValue("car", out car) ? car : "")
                        });
                    }
                }
            } catch { }
            return s;
        }
    }
}
