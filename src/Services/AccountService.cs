using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using TelmeTor.Models;

namespace TelmeTor.Services
{
    /// <summary>
    /// The account on the account server: browser sign-in with a state, the code exchange, the
    /// account and its token kept in the data folder across restarts, refresh, sign-out, and the
    /// device id the license is bound to.
    /// </summary>
    public static class AccountService
    {
        public const string DefaultServer = "https://vendor.example";
        private const string DefaultBrowserId = "default";
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);

        public class BrowserChoice
        {
            public string Id = DefaultBrowserId;
            public string Name, Exe, IconExe, Profile, Sub, Title, AvatarPath;
        }

        [DataContract]
        private class Stored
        {
            [DataMember(Name = "account")] public AccountInfo Account { get; set; }
            [DataMember(Name = "token")] public string Token { get; set; }
        }

        [DataContract]
        private class LocalState
        {
            [DataMember(Name = "device_id")] public string DeviceId { get; set; }
            [DataMember(Name = "browser")] public string Browser { get; set; }
            [DataMember(Name = "trusted_ticks")] public long TrustedTicks { get; set; }
        }

        private static string _server;
        private static Stored _stored;
        private static LocalState _local;
        private static string _pendingState;
        private static string _hardwareId;
        private static bool _hardwareRead;
        private static List<BrowserChoice> _browsers;
        private static Task _refreshTask;
        private static DateTime _lastRefresh;
        private static readonly object Gate = new object();

        public static event Action Changed;

        private static string AccountFile { get { return Path.Combine(ServiceStore.BaseFolder, "account.json"); } }
        private static string StateFile { get { return Path.Combine(ServiceStore.BaseFolder, "account-device.json"); } }
        private static string AvatarFile { get { return Path.Combine(ServiceStore.BaseFolder, "account-avatar.img"); } }

        public static string Server
        {
            get { return string.IsNullOrWhiteSpace(_server) ? DefaultServer : _server; }
            set { _server = value == null ? null : value.Trim().TrimEnd('/'); }
        }

        public static AccountInfo Current { get { return Account().Account; } }
        public static bool IsSignedIn { get { return Current != null; } }
        public static bool Busy { get; private set; }
        public static bool IsWaiting { get; private set; }
        public static bool SignedOutByServer { get; private set; }
        public static string LastError { get; private set; }
        public static string PendingUrl { get; private set; }

        public static string DeviceId
        {
            get
            {
                LocalState s = Local();
                if (string.IsNullOrEmpty(s.DeviceId)) { s.DeviceId = Guid.NewGuid().ToString("N"); SaveLocal(); }
                return s.DeviceId;
            }
        }

        /// <summary>The machine's SMBIOS UUID; null where it can't be read.</summary>
        public static string HardwareId
        {
            get
            {
                if (_hardwareRead) return _hardwareId;
                _hardwareRead = true;
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                        foreach (ManagementBaseObject o in searcher.Get())
                        {
                            string uuid = (o["UUID"] as string ?? "").Trim();
                            if (uuid.Length > 0 && uuid.Trim('0', '-', 'F', 'f').Length > 0) _hardwareId = uuid;
                        }
                }
                catch { _hardwareId = null; }
                return _hardwareId;
            }
        }

        public static string PreferredBrowserId
        {
            get { return Local().Browser ?? DefaultBrowserId; }
            set { Local().Browser = value; SaveLocal(); }
        }

        public static BrowserChoice PreferredBrowser
        {
            get
            {
                List<BrowserChoice> all = Browsers(false);
                return all.FirstOrDefault(b => b.Id == PreferredBrowserId) ?? all[0];
            }
        }

        /// <summary>Index 0 is the system's default browser, then the browsers found on this device.</summary>
        public static List<BrowserChoice> Browsers(bool refresh)
        {
            if (_browsers == null || refresh)
            {
                var list = new List<BrowserChoice> { new BrowserChoice { Name = L.T("المتصفح الافتراضي") } };
                foreach (BrowserExtension.BrowserInfo b in BrowserExtension.DetectBrowsers())
                    list.Add(new BrowserChoice { Id = b.Name, Name = b.Name, Exe = b.Exe, Title = b.Name });
                _browsers = list;
            }
            return _browsers;
        }

        public static void StartSignIn(string provider, bool signup)
        {
            _pendingState = RandomHex(16);
            PendingUrl = Server + "/signin?provider=" + Uri.EscapeDataString(provider ?? "")
                + "&signup=" + (signup ? "1" : "0")
                + "&state=" + _pendingState
                + "&device_id=" + Uri.EscapeDataString(DeviceId);
            LastError = null;
            IsWaiting = true;
            AppLog.Info("Account: sign-in started (" + provider + ")");
            OpenInBrowser(PendingUrl);
            RaiseChanged();
        }

        public static void CancelSignIn()
        {
            _pendingState = null;
            PendingUrl = null;
            IsWaiting = false;
            RaiseChanged();
        }

        public static void ReopenBrowser()
        {
            if (!string.IsNullOrEmpty(PendingUrl)) OpenInBrowser(PendingUrl);
        }

        public static void SetBrowser(string id, bool reopen)
        {
            PreferredBrowserId = id;
            if (reopen) ReopenBrowser();
            RaiseChanged();
        }

        public static void OpenAccountPage() { OpenInBrowser(Server + "/account"); }

        public static void OpenInBrowser(string url)
        {
            try
            {
                BrowserChoice b = PreferredBrowser;
                if (!string.IsNullOrEmpty(b.Exe) && File.Exists(b.Exe))
                    Process.Start(new ProcessStartInfo(b.Exe, "\"" + url + "\"") { UseShellExecute = false });
                else
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) { AppLog.Error("Account.OpenInBrowser", ex); }
        }

        /// <summary>Completes the browser sign-in from the telmetor://auth redirect.</summary>
        public static async Task CompleteSignInAsync(string code, string state, string error)
        {
            // Only the reply to the sign-in this copy started is taken.
            if (string.IsNullOrEmpty(_pendingState) || state != _pendingState)
            {
                AppLog.Info("Account: sign-in reply with an unknown state ignored");
                LastError = L.T("انتهت صلاحية طلب الدخول. حاول مرة أخرى.");
                RaiseChanged();
                return;
            }
            _pendingState = null;
            PendingUrl = null;
            if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code))
            {
                IsWaiting = false;
                LastError = L.F("تعذّر تسجيل الدخول: {0}", string.IsNullOrEmpty(error) ? L.T("لا يوجد رمز") : error);
                RaiseChanged();
                return;
            }
            Busy = true;
            RaiseChanged();
            string message = null;
            AccountServerResponse reply = null;
            try
            {
                string form = "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state)
                    + "&device_id=" + Uri.EscapeDataString(DeviceId)
                    + (HardwareId != null ? "&hw_id=" + Uri.EscapeDataString(HardwareId) : "");
                var r = await Task.Run(() => Send("POST", "/api/telmetor/token", null, form));
                reply = r.Item2;
                if (r.Item1 != 200 || reply == null || string.IsNullOrEmpty(reply.AccessToken))
                    message = reply != null && !string.IsNullOrEmpty(reply.Message) ? reply.Message
                        : (r.Item1 == 0 ? L.T("تعذّر الاتصال بالخادم") : "HTTP " + r.Item1);
            }
            catch (Exception ex) { message = ex.Message; }

            if (message == null)
            {
                var stored = new Stored { Account = ToAccount(reply, null), Token = reply.AccessToken };
                SaveAccount(stored);
                SignedOutByServer = false;
                LastError = null;
                _lastRefresh = DateTime.UtcNow;
                await Task.Run(() => FetchAvatar(stored.Account.AvatarUrl));
                AppLog.Info("Account: signed in");
            }
            else
            {
                LastError = L.F("تعذّر تسجيل الدخول: {0}", message);
                AppLog.Info("Account: sign-in failed: " + message);
            }
            Busy = false;
            IsWaiting = false;
            RaiseChanged();
        }

        /// <summary>
        /// Re-reads the account and its license from the server, at most once per interval unless
        /// forced and one at a time. Changed is raised only when something changed. An account
        /// the server no longer knows is signed out.
        /// </summary>
        public static Task RefreshAsync(bool force)
        {
            lock (Gate)
            {
                if (_refreshTask != null && !_refreshTask.IsCompleted) return _refreshTask;
                Stored s = Account();
                if (s.Account == null || string.IsNullOrEmpty(s.Token)) return Task.CompletedTask;
                if (!force && DateTime.UtcNow - _lastRefresh < RefreshInterval) return Task.CompletedTask;
                _lastRefresh = DateTime.UtcNow;
                _refreshTask = Task.Run(() => Refresh(s));
                return _refreshTask;
            }
        }

        private static void Refresh(Stored s)
        {
            try
            {
                var r = Send("GET", "/api/telmetor/account?device_id=" + Uri.EscapeDataString(DeviceId), s.Token, null);
                if (r.Item1 == 401 || r.Item1 == 403 || r.Item1 == 404)
                {
                    AppLog.Info("Account: the server no longer knows this account (HTTP " + r.Item1 + ")");
                    SignOut(true);
                    return;
                }
                if (r.Item1 != 200 || r.Item2 == null) return;   // offline: keep what we have
                AccountInfo updated = ToAccount(r.Item2, s.Account);
                if (Json(updated) == Json(s.Account)) return;
                SaveAccount(new Stored { Account = updated, Token = string.IsNullOrEmpty(r.Item2.AccessToken) ? s.Token : r.Item2.AccessToken });
                RaiseChanged();
            }
            catch (Exception ex) { AppLog.Error("Account.Refresh", ex); }
        }

        public static void SignOut() { SignOut(false); }

        private static void SignOut(bool byServer)
        {
            SaveAccount(null);
            try { File.Delete(AvatarFile); } catch { }
            SignedOutByServer = byServer;
            IsWaiting = false;
            AppLog.Info("Account: signed out" + (byServer ? " by the server" : ""));
            RaiseChanged();
        }

        /// <summary>A new image each call (the caller disposes it), or null.</summary>
        public static Image LoadAvatar()
        {
            try
            {
                if (!IsSignedIn || !File.Exists(AvatarFile)) return null;
                using (var ms = new MemoryStream(File.ReadAllBytes(AvatarFile)))
                using (var img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch { return null; }
        }

        /// <summary>
        /// The trusted clock: never earlier than a signed issue time seen, nor than any time noted
        /// before, so turning the system clock back does not stretch a license.
        /// </summary>
        public static DateTime NoteLicenseTime(string issuedAt, DateTime issuedUtc, DateTime nowUtc)
        {
            lock (Gate)
            {
                LocalState s = Local();
                long best = Math.Max(s.TrustedTicks, Math.Max(issuedUtc.Ticks, nowUtc.Ticks));
                if (best > s.TrustedTicks)
                {
                    s.TrustedTicks = best;
                    SaveLocal();
                }
                return new DateTime(best, DateTimeKind.Utc);
            }
        }

        private static AccountInfo ToAccount(AccountServerResponse r, AccountInfo old)
        {
            AccountServerUser u = r.User;
            AccountServerLicense lic = r.License;
            return new AccountInfo
            {
                Name = u != null ? u.Name : old?.Name,
                Email = u != null ? u.Email : old?.Email,
                AvatarUrl = u != null ? u.Avatar : old?.AvatarUrl,
                Provider = u != null ? u.Provider : old?.Provider,
                LicenseType = lic?.Type,
                LicenseExpires = lic?.ExpiresAt,
                LicensePayload = lic?.Payload,
                LicenseSig = lic?.Sig
            };
        }

        private static void FetchAvatar(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return;
                using (var wc = new WebClient())
                    File.WriteAllBytes(AvatarFile, wc.DownloadData(url));
            }
            catch (Exception ex) { AppLog.Error("Account.Avatar", ex); }
        }

        private static Tuple<int, AccountServerResponse> Send(string method, string path, string token, string form)
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var req = (HttpWebRequest)WebRequest.Create(Server + path);
            req.Method = method;
            req.Timeout = 20000;
            req.Accept = "application/json";
            req.AllowAutoRedirect = false;
            if (token != null) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            HttpWebResponse resp;
            try
            {
                if (form != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(form);
                    req.ContentType = "application/x-www-form-urlencoded";
                    using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                }
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                resp = ex.Response as HttpWebResponse;
                if (resp == null) { AppLog.Info("Account: " + path + " failed: " + ex.Message); return Tuple.Create(0, (AccountServerResponse)null); }
            }
            using (resp)
            {
                AccountServerResponse body = null;
                try { body = new DataContractJsonSerializer(typeof(AccountServerResponse)).ReadObject(resp.GetResponseStream()) as AccountServerResponse; }
                catch { }
                return Tuple.Create((int)resp.StatusCode, body);
            }
        }

        private static Stored Account()
        {
            lock (Gate)
            {
                if (_stored == null) _stored = Read<Stored>(AccountFile) ?? new Stored();
                return _stored;
            }
        }

        private static void SaveAccount(Stored s)
        {
            lock (Gate)
            {
                _stored = s ?? new Stored();
                try
                {
                    if (s == null) File.Delete(AccountFile);
                    else Write(AccountFile, s);
                }
                catch (Exception ex) { AppLog.Error("Account.Save", ex); }
            }
        }

        private static LocalState Local()
        {
            lock (Gate)
            {
                if (_local == null) _local = Read<LocalState>(StateFile) ?? new LocalState();
                return _local;
            }
        }

        private static void SaveLocal()
        {
            try { Write(StateFile, Local()); }
            catch (Exception ex) { AppLog.Error("Account.SaveLocal", ex); }
        }

        private static T Read<T>(string file) where T : class
        {
            try
            {
                if (!File.Exists(file)) return null;
                using (FileStream fs = File.OpenRead(file))
                    return new DataContractJsonSerializer(typeof(T)).ReadObject(fs) as T;
            }
            catch (Exception ex) { AppLog.Error("Account.Read " + Path.GetFileName(file), ex); return null; }
        }

        private static void Write<T>(string file, T value)
        {
            Directory.CreateDirectory(ServiceStore.BaseFolder);
            string temp = file + ".tmp";
            using (FileStream fs = File.Create(temp))
                new DataContractJsonSerializer(typeof(T)).WriteObject(fs, value);
            if (File.Exists(file)) File.Delete(file);
            File.Move(temp, file);
        }

        private static string Json(AccountInfo a)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(AccountInfo)).WriteObject(ms, a);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static string RandomHex(int bytes)
        {
            byte[] b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        private static void RaiseChanged()
        {
            Action h = Changed;
            if (h == null) return;
            try { h(); } catch (Exception ex) { AppLog.Error("Account.Changed", ex); }
        }
    }
}
