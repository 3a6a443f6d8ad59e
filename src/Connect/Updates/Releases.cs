/*
 * Checks a fixed HTTPS endpoint for a JSON release manifest, validates the entry for one
 * component, and downloads, verifies and launches that component's Windows installer.
 * ReleasePolicy holds the rules: version parsing and ordering, plus the manifest checks that Fetch
 * applies before handing a ReleaseInfo back through CheckAsync. The caller polls Due, calls
 * CheckAsync, compares the returned version, and may then call DownloadAsync and RunInstaller with
 * the returned path. ShouldNotify and Notified share one per-user registry value per component, so
 * each version is announced once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Connect.Updates
{
    public sealed class ReleaseInfo
    {
        public ReleaseInfo() { version = url = sha256 = notes = ""; }
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string notes { get; set; }
    }

    public sealed class ReleaseManifest
    {
        public ReleaseManifest() { releases = new Dictionary<string, ReleaseInfo>(); }
        public int schema { get; set; }
        public Dictionary<string, ReleaseInfo> releases { get; set; }
    }

    public static class ReleasePolicy
    {
        public const string Origin = "https://connect.brasalor-it.com";
        public const string ManifestUrl = Origin + "/api/releases";
        public const int MaxBytes = 32 * 1024;

        /// <summary>
        /// Accepts only "major.minor.patch" with an optional "-preview.N" suffix and no leading
        /// zeros. A missing preview number becomes int.MaxValue, so a final release ranks above
        /// every preview of the same triple: "1.2.3-preview.4" gives [1,2,3,4] and "1.2.3" gives
        /// [1,2,3,MaxValue]. A number too large for int makes int.Parse throw OverflowException
        /// rather than FormatException.
        /// </summary>
        private static int[] Parse(string text)
        {
            var match = Regex.Match(text ?? "", @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-preview\.(0|[1-9]\d*))?\z");
            if (!match.Success) throw new FormatException("Invalid release version.");
            return new[] { int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value), match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : int.MaxValue };
        }

        /// <summary>
        /// Compares the four parts in order and returns at the first difference. Newer("1.2.3",
        /// "1.2.3-preview.4") is true, and equal versions give false. Either string being malformed
        /// throws.
        /// </summary>
        public static bool Newer(string candidate, string current)
        {
            var left = Parse(candidate); var right = Parse(current);
            for (var i = 0; i < left.Length; i++) if (left[i] != right[i]) return left[i] > right[i];
            return false;
        }

        /// <summary>
        /// Throws FormatException for an unknown component, a schema other than 1, or a missing or
        /// null entry. The URL must match the origin plus "/get/" plus the component exactly. The
        /// hash must be 64 lowercase hex characters, size between 1 byte and 512 MiB, and notes at
        /// most 1000 characters.
        /// </summary>
        public static ReleaseInfo Select(ReleaseManifest manifest, string component)
        {
            if (component != "agent" && component != "windows" && component != "android") throw new FormatException("Unknown component.");
            if (manifest == null || manifest.schema != 1 || manifest.releases == null || !manifest.releases.ContainsKey(component)) throw new FormatException("Invalid release manifest.");
            var release = manifest.releases[component];
            if (release == null) throw new FormatException("Invalid release manifest.");
            // Called only for its exception, so a malformed version is rejected here.
            Parse(release.version);
            if (release.url != Origin + "/get/" + component || !Regex.IsMatch(release.sha256 ?? "", @"\A[a-f0-9]{64}\z") || release.size <= 0 || release.size > 512L*1024*1024 || (release.notes ?? "").Length > 1000) throw new FormatException("Invalid release information.");
            return release;
        }
    }

    sealed class WindowsUpdates
    {
        readonly string component;
        /// <summary>
        /// The first check becomes due 20 seconds after construction.
        /// </summary>
        DateTime next = DateTime.UtcNow.AddSeconds(20);
        public WindowsUpdates(string key) { component = key; }

        internal static HttpWebRequest CreateRequest(string url)
        {
            // Sets the process-wide protocol on every call. Redirects are off, so any status other
            // than 200, including a redirect, ends in an exception.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET"; request.AllowAutoRedirect = false; request.UseDefaultCredentials = false; request.CookieContainer = null;
            return request;
        }
        public bool Due { get { return DateTime.UtcNow >= next; } }

        public async Task<ReleaseInfo> CheckAsync()
        {
            // The next check is pushed six hours ahead before fetching, so a failed fetch also
            // waits six hours.
            next = DateTime.UtcNow.AddHours(6);
            return await Task.Run(() => Fetch());
        }

        public bool ShouldNotify(string version)
        {
            // Returns true when the key is missing, the stored version differs, or the registry
            // read throws, so errors lean towards notifying again.
            try { using (var key = Registry.CurrentUser.OpenSubKey(@"Software\BrasaLor\Connect\Updates")) return key == null || (string)key.GetValue(component, "") != version; }
            catch { return true; }
        }

        public void Notified(string version)
        {
            // Registry write failures are ignored, which can lead to a repeated notification
            // later.
            try { using (var key = Registry.CurrentUser.CreateSubKey(@"Software\BrasaLor\Connect\Updates")) key.SetValue(component, version); }
            catch { }
        }

        static string UpdateFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrasaLor", "Connect", "Updates"); } }

        internal static bool VerifyDownload(string path, ReleaseInfo release)
        {
            // The cheap length check runs before hashing. The hash is formatted as lowercase hex,
            // matching the form Select requires, so an ordinal compare is enough.
            if (release == null || !File.Exists(path) || new FileInfo(path).Length != release.size) return false;
            using (var file = File.OpenRead(path)) using (var hash = SHA256.Create()) return string.Equals(BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "").ToLowerInvariant(), release.sha256, StringComparison.Ordinal);
        }

        public async Task<string> DownloadAsync(ReleaseInfo release) {
            // Repeats the URL and size rules from Select, because callers may pass a ReleaseInfo
            // that did not come from CheckAsync.
            if (release == null || release.url != ReleasePolicy.Origin + "/get/" + component || release.size <= 0 || release.size > 512L*1024*1024) throw new IOException("Invalid update information.");
            return await Task.Run(delegate() {
                Directory.CreateDirectory(UpdateFolder);
                var final = Path.Combine(UpdateFolder, "Connect-" + component + "-" + release.version + ".exe");
                // An installer already present and matching size and hash is reused without
                // downloading.
                if (VerifyDownload(final, release)) return final;
                // A random suffix together with FileMode.CreateNew keeps two downloads from
                // sharing a temporary file.
                var temp = final + ".part-" + Guid.NewGuid().ToString("N");
                try {
                    var request = CreateRequest(release.url);
                    request.Timeout = 15000; request.ReadWriteTimeout = 30000; request.UseDefaultCredentials = false; request.CookieContainer = null;
                    using (var response = (HttpWebResponse)request.GetResponse()) {
                        // A ContentLength of -1 means unknown length and is allowed; the read loop
                        // below still caps the size.
                        if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength >= 0 && response.ContentLength != release.size)) throw new IOException("Invalid update response.");
                        using (var input = response.GetResponseStream())
                        using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            var buffer = new byte[64*1024]; long total = 0; int read;
                            // Stops as soon as the byte count passes the expected size, so an
                            // oversized body is never fully written.
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { total += read; if (total > release.size) throw new IOException("Update is larger than expected."); output.Write(buffer, 0, read); }
                            // Flushes to disk before the file is reopened for hashing.
                            output.Flush(true);
                        }
                    }
                    if (!VerifyDownload(temp, release)) throw new IOException("Update verification failed.");
                    // File.Move throws if the target exists, so a stale or corrupt final file is
                    // deleted first.
                    if (File.Exists(final)) File.Delete(final);
                    File.Move(temp, final);
                    return final;
                } finally { if (File.Exists(temp)) { try { File.Delete(temp); } catch { } } }
            });
        }

        public void RunInstaller(string path, string arguments, bool elevate = false) {
            // The trailing separator stops a sibling folder whose name merely starts with the
            // update folder's name from passing the prefix check.
            var folder = Path.GetFullPath(UpdateFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path ?? "");
            if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetExtension(full), ".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) throw new IOException("Invalid update installer.");
            // The "runas" verb asks the shell to start the process elevated, and an empty verb
            // starts it normally.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(full, arguments ?? "") { UseShellExecute = true, Verb = elevate ? "runas" : "", WorkingDirectory = Path.GetDirectoryName(full) });
        }

        ReleaseInfo Fetch()
        {
            var request = CreateRequest(ReleasePolicy.ManifestUrl);
            request.Timeout = 8000; request.ReadWriteTimeout = 8000; request.UseDefaultCredentials = false; request.CookieContainer = null;
            request.Accept = "application/json";
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // A missing length (-1) passes this header check, so the buffered loop below
                // enforces the 32 KiB limit as well.
                if (response.StatusCode != HttpStatusCode.OK || !response.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) || response.ContentLength > ReleasePolicy.MaxBytes) throw new IOException("Invalid release response.");
                using (var input = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    var buffer = new byte[4096]; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checks the limit before writing, so the buffer never holds more than
                        // MaxBytes.
                        if (memory.Length + read > ReleasePolicy.MaxBytes) throw new IOException("Release response too large.");
                        memory.Write(buffer, 0, read);
                    }
                    // Limits JSON length and nesting depth. Select then rejects any manifest that
                    // parses but breaks the release rules.
                    var serializer = new JavaScriptSerializer { MaxJsonLength = ReleasePolicy.MaxBytes, RecursionLimit = 8 };
                    return ReleasePolicy.Select(serializer.Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(memory.ToArray())), component);
                }
            }
        }
    }
}
