/*
 * Downloads text over HTTP for the config and status fetches, with TLS 1.2 added once for the
 * process and gzip or deflate decoded automatically.
 */
using System.IO;
using System.Net;
using System.Text;

namespace MelnoLor {
    static class Net {
        static Net() { try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } }

        /// <summary>
        /// The timeout covers both waiting for and reading the response; the body is read as UTF-8
        /// whatever the server declares, and failures throw to the caller.
        /// </summary>
        public static string GetString(string url, int timeoutMs) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "WELSAVEX-Launcher/" + Config.AppVersion;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                return rd.ReadToEnd();
            }
        }
    }
}
