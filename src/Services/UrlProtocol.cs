using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using TelmeTor;

namespace TelmeTor.Services
{
    /// <summary>
    /// URL scheme support (telmetor:// — legacy asphub:// also accepted) and default-browser handling.
    /// telmetor://whatsapp opens a WhatsApp chat; telmetor://auth?... returns to the app; WhatsApp Desktop
    /// deep links are also imported if something opens one.
    /// </summary>
    public static class UrlProtocol
    {
        public const string Scheme = "telmetor";
        /// <summary>Old scheme — still accepted so links saved by earlier builds keep working.</summary>
        public const string LegacyScheme = "asphub";
        public const string WhatsAppScheme = "whatsapp";
        const string WhatsAppProgId = "TelmeTor.WhatsAppLink";
        const string CapabilitiesKey = @"Software\TelmeTor\Capabilities";
        /// <summary>Safety cap for a link's text.</summary>
        const int MaxTextLength = 4000;

        /// <summary>
        /// WhatsApp goes first so the ProgId, Capabilities and RegisteredApplications entries exist
        /// before the scheme keys; each step logs and swallows its own failure, so one failing
        /// never stops the others.
        /// </summary>
        public static void Register()
        {
            RegisterWhatsApp();
            RegisterScheme(Scheme);
            RegisterScheme(LegacyScheme);
        }

        /// <summary>HKCU registration — needs no admin, works while running from the exe.</summary>
        static void RegisterScheme(string scheme)
        {
            try
            {
                // Prefer the installed copy so the registered command keeps pointing at a stable
                // path, not at whichever staged or temporary exe happens to be running.
                string exe = File.Exists(UpdateManager.InstalledExe) ? UpdateManager.InstalledExe : Application.ExecutablePath;
                // %1 is quoted so a link containing spaces reaches the app as a single argument
                // after --url.
                string command = "\"" + exe + "\" --url \"%1\"";
                // Already registered with this exact command? Skip the write — Register()
                // is called on every launch.
                using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + scheme + @"\shell\open\command"))
                    if (existing != null && string.Equals(existing.GetValue("") as string, command, StringComparison.OrdinalIgnoreCase))
                        return;
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + scheme))
                {
                    key.SetValue("", "URL:TelmeTor");
                    // The empty "URL Protocol" value is what makes Windows treat this class key as
                    // a URL scheme rather than a file type.
                    key.SetValue("URL Protocol", "");
                    using (RegistryKey icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\",0");
                    using (RegistryKey cmd = key.CreateSubKey(@"shell\open\command")) cmd.SetValue("", command);
                }
                AppLog.Info("UrlProtocol registered: " + command);
            }
            catch (Exception ex) { AppLog.Error("UrlProtocol.Register", ex); }
        }

        /// <summary>
        /// The default "whatsapp:" handler in HKCU wins over the machine-wide one, so an
        /// earlier TelmeTor install (or WhatsApp Desktop) may still own the protocol — then
        /// "Send on WhatsApp" silently does nothing in the browser. TelmeTor also registers
        /// itself under RegisteredApplications so Default apps lets the user pick it there.
        /// If no machine-wide handler exists, or the per-user one is already TelmeTor's, claim the protocol.
        /// </summary>
        static void RegisterWhatsApp()
        {
            try
            {
                string exe = File.Exists(UpdateManager.InstalledExe) ? UpdateManager.InstalledExe : Application.ExecutablePath;
                string command = "\"" + exe + "\" --url \"%1\"";
                // The ProgId is always written, even when the bare whatsapp key is left alone, so
                // Default apps can still offer TelmeTor as a choice.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + WhatsAppProgId))
                {
                    key.SetValue("", "URL:WhatsApp (TelmeTor)");
                    key.SetValue("URL Protocol", "");
                    using (RegistryKey icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", "\"" + exe + "\",0");
                    using (RegistryKey cmd = key.CreateSubKey(@"shell\open\command")) cmd.SetValue("", command);
                }
                using (RegistryKey cap = Registry.CurrentUser.CreateSubKey(CapabilitiesKey))
                {
                    cap.SetValue("ApplicationName", "TelmeTor");
                    cap.SetValue("ApplicationDescription", "TelmeTor");
                    cap.SetValue("ApplicationIcon", "\"" + exe + "\",0");
                    using (RegistryKey assoc = cap.CreateSubKey("URLAssociations")) assoc.SetValue(WhatsAppScheme, WhatsAppProgId);
                }
                // The value must name the Capabilities key path exactly; Default apps looks it up
                // from there.
                using (RegistryKey ra = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
                    ra.SetValue("TelmeTor", CapabilitiesKey);

                bool machineOwns;
                // Registry.ClassesRoot merges HKLM and HKCU, so this also sees a per-user handler,
                // not only the machine-wide one.
                using (RegistryKey machine = Registry.ClassesRoot.OpenSubKey(@"whatsapp\shell\open\command")) machineOwns = machine != null;
                bool userOwns;
                using (RegistryKey mine = Registry.CurrentUser.OpenSubKey(@"Software\Classes\whatsapp\shell\open\command"))
                    userOwns = mine != null && (mine.GetValue("") as string ?? "").IndexOf("--url", StringComparison.OrdinalIgnoreCase) >= 0;
                // Overwrite only when nothing else handles whatsapp: or the per-user handler is
                // already ours, so another app's registration is never replaced.
                if (!machineOwns || userOwns)
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\whatsapp"))
                    {
                        key.SetValue("", "URL:WhatsApp");
                        key.SetValue("URL Protocol", "");
                        using (RegistryKey cmd = key.CreateSubKey(@"shell\open\command")) cmd.SetValue("", command);
                    }
                }
            }
            catch (Exception ex) { AppLog.Error("UrlProtocol.RegisterWhatsApp", ex); }
        }

        /// <summary>True when TelmeTor is the handler of record for whatsapp: links.</summary>
        public static bool IsWhatsAppHandler()
        {
            try
            {
                // A UserChoice set in Settings overrides every class registration, so it decides
                // first when present.
                using (RegistryKey choice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\whatsapp\UserChoice"))
                {
                    string progId = choice == null ? null : choice.GetValue("ProgId") as string;
                    if (!string.IsNullOrEmpty(progId))
                        return string.Equals(progId, WhatsAppProgId, StringComparison.OrdinalIgnoreCase);
                }
                // No explicit choice — TelmeTor wins only while the effective whatsapp handler is its own.
                using (RegistryKey mine = Registry.ClassesRoot.OpenSubKey(@"whatsapp\shell\open\command"))
                    return mine != null && (mine.GetValue("") as string ?? "").IndexOf("--url", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>Windows 10/11 only allow changing the default app interactively.</summary>
        public static void OpenDefaultAppsSettings()
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Translate a protocol URL into app commands. Returns an empty array when the URL should
        /// simply activate the existing window. The old "telmetor:whatsapp:..." query-string format
        /// is converted too.
        /// </summary>
        public static string[] ToCommandArgs(string url)
        {
            var args = new List<string>();
            // An empty result means "just activate the existing window", the same as an unknown
            // link.
            if (string.IsNullOrWhiteSpace(url)) return args.ToArray();

            string raw = url.Trim().Trim('"');
            if (raw.StartsWith("whatsapp:", StringComparison.OrdinalIgnoreCase))
                raw = Scheme + "://whatsapp?" + (raw.IndexOf('?') >= 0 ? raw.Substring(raw.IndexOf('?') + 1) : "");
            if (raw.StartsWith(LegacyScheme + ":", StringComparison.OrdinalIgnoreCase))
                raw = Scheme + raw.Substring(LegacyScheme.Length);
            if (!raw.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
                return args.ToArray();

            raw = raw.Substring(Scheme.Length + 1).TrimStart('/');
            string route = raw, query = "";
            int q = raw.IndexOf('?');
            if (q >= 0) { route = raw.Substring(0, q); query = raw.Substring(q + 1); }
            int frag = query.IndexOf('#');
            if (frag >= 0) query = query.Substring(0, frag);

            string[] parts = route.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string action = parts.Length > 0 ? Decode(parts[0]).ToLowerInvariant() : "show";
            Dictionary<string, string> p = ParseQuery(query);

            if (action == WhatsAppScheme || action == "wa")
            {
                string phone;
                if (!p.TryGetValue("phone", out phone) && parts.Length > 1) phone = Decode(parts[1]);
                if (string.IsNullOrWhiteSpace(phone)) { args.Add("--show"); return args.ToArray(); }
                args.Add("--whatsapp"); args.Add(phone.Trim());
                string text;
                if (p.TryGetValue("text", out text) && !string.IsNullOrEmpty(text))
                {
                    if (text.Length > MaxTextLength) text = text.Substring(0, MaxTextLength);
                    args.Add("--text"); args.Add(text);
                }
            }
            else if (action == "auth")
            {
                string code, state, err;
                p.TryGetValue("code", out code);
                p.TryGetValue("state", out state);
                p.TryGetValue("error", out err);
                // Without a usable state the auth reply can't be matched to a pending login, so it
                // only brings the window forward; code and error are dropped with it.
                if (string.IsNullOrEmpty(state) || state.Length > 200) { args.Add("--show"); return args.ToArray(); }
                args.Add("--auth-state"); args.Add(state);
                // A code longer than 1024 characters is left out, not cut, since a truncated code
                // would be useless; the error text, being for display, is cut to 100.
                if (!string.IsNullOrEmpty(code) && code.Length <= 1024) { args.Add("--auth-code"); args.Add(code); }
                if (!string.IsNullOrEmpty(err)) { args.Add("--auth-error"); args.Add(err.Length > 100 ? err.Substring(0, 100) : err); }
            }
            else
            {
                args.Add("--show");   // telmetor://show
            }
            return args.ToArray();
        }

        /// <summary>telmetor:// links may arrive with %20 (or even raw spaces). Decode and keep exact text.</summary>
        static Dictionary<string, string> ParseQuery(string query)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Null or empty input yields an empty map; empty pairs from "a=1&&b=2" are skipped.
            foreach (string pair in (query ?? "").Split('&'))
            {
                if (pair.Length == 0) continue;
                int e = pair.IndexOf('=');
                string key = Decode(e >= 0 ? pair.Substring(0, e) : pair);
                string value = e >= 0 ? Decode(pair.Substring(e + 1)) : "";
                // The first occurrence of a key wins; keys are compared case-insensitively.
                if (key.Length > 0 && !map.ContainsKey(key)) map[key] = value;
            }
            return map;
        }

        static string Decode(string s)
        {
            // '+' becomes a space before unescaping, so "hi+there" and "hi%20there" both decode to
            // "hi there"; a malformed escape returns the input unchanged.
            try { return Uri.UnescapeDataString((s ?? "").Replace('+', ' ')); }
            catch { return s ?? ""; }
        }
    }
}
