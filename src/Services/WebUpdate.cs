/*
 * Checks the account server for a newer signed release and stages it on disk for the next start,
 * without replacing the running exe. CheckAndStage drives the whole path. Get fetches the reply,
 * ReadJson parses it into ReleaseReply, LicenseSignature.VerifyRaw checks the payload, and
 * ReadJson parses that into ReleaseInfo. Then come the version, URL, minimum-version, size and
 * hash checks, after which Download, Extract and the exe version check run before
 * UpdateManager.MarkStaged. LastManual and LastError are shared static results: each call clears
 * them, and the caller reads them after it returns.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using TelmeTor;

namespace TelmeTor.Services
{
    /// <summary>One release payload from /api/telmetor/update (the server signs the JSON string byte-for-byte).</summary>
    [DataContract]
    public class ReleaseInfo
    {
        /// <summary>
        /// The payload is rejected unless Kind is exactly "release" and Product is exactly
        /// "telmetor", compared case-sensitively.
        /// </summary>
        [DataMember(Name = "kind")] public string Kind { get; set; }
        [DataMember(Name = "product")] public string Product { get; set; }
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "channel")] public string Channel { get; set; }
        [DataMember(Name = "url")] public string Url { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        /// <summary>
        /// The size arrives as a string and must parse as a long between 1 and MaxSize; the
        /// downloaded byte count must then equal it exactly.
        /// </summary>
        [DataMember(Name = "size")] public string Size { get; set; }
        /// <summary>
        /// A running build older than this is not staged; instead the release is exposed through
        /// LastManual.
        /// </summary>
        [DataMember(Name = "min_version")] public string MinVersion { get; set; }
        [DataMember(Name = "notes")] public string Notes { get; set; }
        [DataMember(Name = "issued_at")] public string IssuedAt { get; set; }
    }

    [DataContract]
    internal class ReleaseReply
    {
        /// <summary>
        /// When this is false, CheckAndStage returns null without looking at Payload or Sig.
        /// </summary>
        [DataMember(Name = "update")] public bool Update { get; set; }
        /// <summary>
        /// These signed bytes are what ReleaseInfo is parsed from, so only fields covered by the
        /// signature are trusted.
        /// </summary>
        [DataMember(Name = "payload")] public string Payload { get; set; }
        [DataMember(Name = "sig")] public string Sig { get; set; }
    }

    /// <summary>
    /// In-house self-update. TelmeTor asks the account server whether a newer release exists
    /// (license-style check: signed payload verified with the embedded public key, so the
    /// server can never push arbitrary code). A verified update is downloaded into
    /// Versions\&lt;version&gt; and activated by UpdateManager on the next start — the running exe is
    /// never touched.
    /// </summary>
    public static class WebUpdate
    {
        public const string Product = "telmetor";
        public const string Channel = "stable";
        /// <summary>
        /// This is 524,288,000 bytes.
        /// </summary>
        const long MaxSize = 500L * 1024 * 1024;     // sanity cap for a release zip

        /// <summary>Set by the manual check when an update exists but this build is too old to self-update.</summary>
        public static ReleaseInfo LastManual { get; private set; }
        /// <summary>Last failure of a manual check, for the user.</summary>
        public static string LastError { get; private set; }

        /// <summary>2.5.0 must not parse as 2.5 == 2.50.</summary>
        public static string VersionText(Version v)
        {
            if (v == null) return "";
            if (v.Revision > 0) return v.ToString(4);
            if (v.Build > 0) return v.ToString(3);
            return v.ToString(2);
        }

        public static Version ParseVersion(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            // Version.TryParse needs at least two parts, so a bare "3" becomes "3.0".
            if (s.IndexOf('.') < 0) s += ".0";
            Version v;
            if (!Version.TryParse(s, out v)) return null;
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        /// <summary>
        /// Asks the server; a verified newer release is downloaded, sha256-checked, unpacked into
        /// Versions\&lt;version&gt; and marked current. Returns that version, or null. A too-old build gets
        /// nothing — LastManual carries the release for the "download manually" prompt.
        /// Blocking — call it off the UI thread.
        /// </summary>
        public static Version CheckAndStage()
        {
            // These are reset first, so a caller only sees results from this call.
            LastManual = null;
            LastError = null;
            Version current = UpdateManager.CurrentVersion;
            string body;
            // The hw_id parameter is sent only when HardwareId is non-null, and the language falls
            // back to "en".
            int http = Get(AccountService.Server + "/api/telmetor/update?v=" + Uri.EscapeDataString(VersionText(current))
                + "&channel=stable&lang=" + Uri.EscapeDataString(string.IsNullOrEmpty(L.Code) ? "en" : L.Code)
                + "&device_id=" + Uri.EscapeDataString(AccountService.DeviceId ?? "")
                + (AccountService.HardwareId != null ? "&hw_id=" + Uri.EscapeDataString(AccountService.HardwareId) : ""), out body);
            if (http != 200)
            {
                // When the status is 0, Get has put the exception message in the body, so the user
                // sees that message; otherwise they see text such as "HTTP 503".
                LastError = http == 0 ? body : "HTTP " + http;
                AppLog.Info("WebUpdate: check failed: " + LastError);
                return null;
            }
            ReleaseReply reply = ReadJson<ReleaseReply>(Encoding.UTF8.GetBytes(body ?? ""));
            if (reply == null || !reply.Update) return null;
            // A null result is treated as a bad signature, and nothing from the reply is used
            // after that.
            byte[] payload = LicenseSignature.VerifyRaw(reply.Payload, reply.Sig);
            if (payload == null) { AppLog.Info("WebUpdate: signature invalid"); return null; }
            ReleaseInfo rel = ReadJson<ReleaseInfo>(payload);
            if (rel == null || rel.Kind != "release" || rel.Product != Product)
            { AppLog.Info("WebUpdate: not a release payload"); return null; }
            Version newer = ParseVersion(rel.Version);
            if (newer == null || newer <= current) return null;

            Uri downloadUri, serverUri;
            // The download must use the same scheme and host as AccountService.Server. The port
            // and path are not compared.
            if (!Uri.TryCreate(rel.Url, UriKind.Absolute, out downloadUri)
                || !Uri.TryCreate(AccountService.Server, UriKind.Absolute, out serverUri)
                || downloadUri.Scheme != serverUri.Scheme
                || !string.Equals(downloadUri.Host, serverUri.Host, StringComparison.OrdinalIgnoreCase))
            { AppLog.Info("WebUpdate: download url rejected: " + rel.Url); return null; }

            Version min = ParseVersion(rel.MinVersion);
            // This check runs after the URL check, so LastManual is only set for a release whose
            // URL was accepted.
            if (min != null && current < min)
            { LastManual = rel; AppLog.Info("WebUpdate: " + rel.Version + " needs a manual install (min " + rel.MinVersion + ")"); return null; }

            long size;
            string sha = rel.Sha256 == null ? "" : rel.Sha256.Trim().ToLowerInvariant();
            // After trimming and lowercasing, the hash must be exactly 64 hex characters. Download
            // compares it with its own lowercase hex digest.
            if (!long.TryParse(rel.Size, out size) || size <= 0 || size > MaxSize || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            { AppLog.Info("WebUpdate: bad size/sha256 in payload"); return null; }

            // Already staged (downloaded earlier, not yet restarted into) — nothing to fetch.
            Version staged = UpdateManager.GetStagedVersion();
            // For example, if 2.6 is staged and still on disk while the server offers 2.5.1, 2.6
            // is returned and nothing is downloaded.
            if (staged != null && staged >= newer && Directory.Exists(UpdateManager.StagedFolder(staged))) return staged;

            Directory.CreateDirectory(UpdateManager.StagingFolder);
            // For example, version 2.6 downloads to StagingFolder\download-2.6.zip. The finally
            // block deletes it on every path, including the early return after a failed download.
            string zip = Path.Combine(UpdateManager.StagingFolder, "download-" + VersionText(newer) + ".zip");
            string dest = UpdateManager.StagedFolder(newer);
            try
            {
                if (!Download(rel.Url, zip, size, sha)) return null;
                if (Directory.Exists(dest)) Directory.Delete(dest, true);   // stale partial from an interrupted run
                Extract(zip, dest);
                Version exeVersion = UpdateManager.GetExeVersion(Path.Combine(dest, "TelmeTor.exe"));
                // The unpacked TelmeTor.exe must report exactly the signed version, otherwise the
                // folder is removed. MarkStaged is reached only after this check.
                if (exeVersion == null || exeVersion != newer)
                {
                    AppLog.Info("WebUpdate: exe version " + exeVersion + " != " + newer);
                    try { Directory.Delete(dest, true); } catch { }
                    return null;
                }
                UpdateManager.MarkStaged(newer);
                AppLog.Info("WebUpdate: staged " + newer);
                return newer;
            }
            catch (Exception ex)
            {
                AppLog.Error("WebUpdate", ex);
                LastError = ex.Message;
                // Exceptions from Download, including WebException, and from Extract, including
                // the bad-entry IOException, land here. A half-unpacked folder is removed so it is
                // never mistaken for a staged version.
                try { if (Directory.Exists(dest)) Directory.Delete(dest, true); } catch { }
                return null;
            }
            finally { try { if (File.Exists(zip)) File.Delete(zip); } catch { } }
        }

        /// <summary>Streams to disk while hashing; aborts past the expected size; verifies size + sha256.</summary>
        static bool Download(string url, string file, long size, string sha)
        {
            // TLS 1.2 is added to the protocols already enabled, without removing any.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.UserAgent = "TelmeTor/" + Application.ProductVersion;
            // With redirects off, a 3xx reply arrives as a normal response and fails the OK check
            // below.
            req.AllowAutoRedirect = false;
            long total = 0;
            byte[] hash;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                if (resp.StatusCode != HttpStatusCode.OK) { AppLog.Info("WebUpdate: download HTTP " + (int)resp.StatusCode); return false; }
                using (Stream inS = resp.GetResponseStream())
                using (FileStream fs = File.Create(file))
                using (SHA256 sha256 = SHA256.Create())
                {
                    var buffer = new byte[81920];
                    int n;
                    while ((n = inS.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += n;
                        // Writing stops as soon as the stream passes the signed size. The partial
                        // file is deleted by CheckAndStage's finally block.
                        if (total > size) { AppLog.Info("WebUpdate: download bigger than expected"); return false; }
                        fs.Write(buffer, 0, n);
                        sha256.TransformBlock(buffer, 0, n, null, 0);
                    }
                    // Each chunk has already been fed to TransformBlock, so an empty final block
                    // closes the hash.
                    sha256.TransformFinalBlock(new byte[0], 0, 0);
                    hash = sha256.Hash;
                }
            }
            string got = string.Concat(hash.Select(b => b.ToString("x2")));
            // A stream that ended early fails the total != size test even when no exception
            // occurred.
            if (total != size || got != sha) { AppLog.Info("WebUpdate: size/sha256 mismatch (" + total + " / " + got + ")"); return false; }
            return true;
        }

        /// <summary>Unpacks with a zip-slip guard — no entry may escape dest.</summary>
        static void Extract(string zip, string dest)
        {
            // The trailing backslash keeps a sibling such as Versions\2.6x from passing the prefix
            // test for Versions\2.6.
            string root = Path.GetFullPath(dest).TrimEnd('\\') + "\\";
            Directory.CreateDirectory(root);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // An entry name containing "..\" resolves outside root and throws, which
                    // aborts the whole extraction.
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', '\\')));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Bad entry in update zip: " + entry.FullName);
                    // Zip directory entries end with a separator and have no data to extract.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) Directory.CreateDirectory(target);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target, true); }
                }
        }

        /// <summary>GET — body + status code (0 when the request never completed).</summary>
        static int Get(string url, out string body)
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 20000;
                req.ReadWriteTimeout = 20000;
                req.Accept = "application/json";
                req.UserAgent = "TelmeTor/" + Application.ProductVersion;
                req.AllowAutoRedirect = false;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                    return (int)resp.StatusCode;
                }
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                body = ex.Message;
                // A 4xx or 5xx reply throws a WebException that carries the response, so its
                // status code is returned and the body holds the exception message.
                if (resp == null) return 0;               // DNS / TLS / no network
                using (resp) return (int)resp.StatusCode;
            }
            catch (Exception ex) { body = ex.Message; return 0; }
        }

        /// <summary>
        /// Returns null for empty input, malformed JSON or a value that is not a T, so callers only
        /// need a null check.
        /// </summary>
        static T ReadJson<T>(byte[] bytes) where T : class
        {
            try
            {
                if (bytes == null || bytes.Length == 0) return null;
                var ser = new DataContractJsonSerializer(typeof(T));
                using (var ms = new MemoryStream(bytes)) return ser.ReadObject(ms) as T;
            }
            catch { return null; }
        }
    }
}
