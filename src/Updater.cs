/*
 * Checks for an update on a thread-pool thread and posts the result back to the caller's
 * SynchronizationContext. Fetch downloads a JSON manifest from Site and parses it with MiniJson.
 * It requires a version, url, sha256, a positive size and a sig2 signature, and the url must sit
 * under Site's scheme and host. It then verifies sig2 over a payload built by
 * License.UpdatePayload2 before returning an Info. A SHA-256 hex helper and a shell URL opener
 * complete the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ScreenRuler
{
    internal static class Updater
    {
        /// <summary>
        /// An environment variable overrides the base address, and every other address in this
        /// class is built from Site.
        /// </summary>
        public static readonly string Site = Environment.GetEnvironmentVariable("ROWFOCUS_SITE") ?? "https://ixtenor.pro/rowfocus";
        public static readonly string ManifestUrl = Site + "/version.json";
        /// <summary>
        /// Site's scheme and authority plus a trailing slash; Fetch rejects any manifest url that
        /// does not start with it.
        /// </summary>
        private static readonly string AllowedPrefix = new Uri(Site).GetLeftPart(UriPartial.Authority) + "/";
        private const int MaxManifestChars = 64 * 1024;

        public static Version Current
        {
            // Reduced to three parts with a non-negative build, so comparisons ignore the
            // revision.
            get { var v = Assembly.GetExecutingAssembly().GetName().Version; return new Version(v.Major, v.Minor, Math.Max(0, v.Build)); }
        }

        public static string LandingUrl { get { return Site + "?lang=" + L.Lang; } }

        /// <summary>
        /// Any exception from Fetch becomes the error string. The callback is posted to ui with
        /// either an Info or an error.
        /// </summary>
        public static void CheckAsync(SynchronizationContext ui, Action<Info, string> callback)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Info info = null; string error = null;
                try { info = Fetch(); }
                catch (Exception ex) { error = ex.Message; }
                ui.Post(st => callback(info, error), null);
            });
        }

        private static Info Fetch()
        {
            string json;

            using (var w = new TimeoutWebClient())
            {
                w.Encoding = Encoding.UTF8;
                w.Headers[HttpRequestHeader.UserAgent] = "RowFocus/" + Current;

                // The ticks parameter makes each request address unique, so a cached copy of the
                // manifest is not reused.
                json = w.DownloadString(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks.ToString());
            }

            // The length is checked only after the whole response has been downloaded.
            if (json.Length > MaxManifestChars) throw new Exception("manifest too large");
            var dict = MiniJson.Parse(json) as Dictionary<string, object>;
            if (dict == null) throw new Exception("bad manifest");

            string version = Str(dict, "version"), url = Str(dict, "url"), sha = Str(dict, "sha256"), sig2 = Str(dict, "sig2");
            // MiniJson numbers arrive as double. A missing or non-numeric size becomes 0 and is
            // rejected on the next line.
            long size = dict.ContainsKey("size") && dict["size"] is double ? (long)(double)dict["size"] : 0;
            if (version == null || url == null || sha == null || size <= 0) throw new Exception("bad manifest");
            // Manifest bez podpisu sig2 neověříme, a proto ho odmítneme.
            if (sig2 == null) throw new Exception("no sig2");
            // The comparison ignores case.
            if (!url.StartsWith(AllowedPrefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("bad url");

            var notes = new Dictionary<string, string>(StringComparer.Ordinal);
            var raw = dict.ContainsKey("notes") ? dict["notes"] as Dictionary<string, object> : null;
            // Non-string note values become empty strings and still go into the signed payload.
            if (raw != null) foreach (var kv in raw) notes[kv.Key] = kv.Value as string ?? "";

            var revoked = new List<uint>();
            var rlist = dict.ContainsKey("revoked") ? dict["revoked"] as List<object> : null;
            if (rlist != null)
                foreach (var o in rlist)
                    if (o is double && (double)o >= 0 && (double)o <= uint.MaxValue) revoked.Add((uint)(double)o);

            // The signature is checked over the parsed and filtered values, not the raw JSON, so
            // notes and revoked entries must match what was signed after this filtering.
            if (!License.VerifyText(License.UpdatePayload2(version, url, sha, size, notes, revoked), sig2))
                throw new Exception("bad signature");

            // A malformed version makes Version.Parse throw; CheckAsync reports that as an error.
            var ver = Version.Parse(version);
            // Uses notes for the current UI language, then English, then an empty string.
            string note = notes.TryGetValue(L.Lang, out var cur) ? cur : (notes.TryGetValue("en", out var en) ? en : "");
            // IsNewer compares major, minor and build the same way Current is reduced.
            return new Info { Version = ver, VersionText = version, Url = url, Sha256 = sha.ToLowerInvariant(), Notes = note, Size = size, IsNewer = new Version(ver.Major, ver.Minor, Math.Max(0, ver.Build)) > Current, Revoked = revoked };
        }

        private sealed class TimeoutWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var r = base.GetWebRequest(address);
                // Each request gets a 15-second timeout.
                if (r != null) r.Timeout = 15000;
                return r;
            }
        }

        internal sealed class Info
        {
            public Version Version;
            public string VersionText, Url, Sha256, Notes;
            public long Size;
            public bool IsNewer;
            public List<uint> Revoked = new List<uint>();
        }

        private static string Str(Dictionary<string, object> d, string k) { object o; return d.TryGetValue(k, out o) ? o as string : null; }

        public static string Sha256Hex(System.IO.Stream s)
        {
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(s);
                var sb = new StringBuilder();
                // Lowercase two-digit hex, the same form as the lowercased Sha256 in Info.
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static void OpenUrl(string url)
        {
            // Any failure to start the URL handler is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }
}
