/*
 * Detects installed browsers from a fixed list and the user's default browser through the
 * registry. It unpacks the browser extension embedded in the assembly to a folder on disk, then
 * opens a chosen browser at its extensions page or store listing. PrepareInstall runs Extract,
 * then starts the browser at its extensions page and opens the extracted folder in Explorer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace TelmeTor.Services
{
    public static class BrowserExtension
    {
        private const string ResourcePrefix = "TelmeTor.BrowserExtension/";
        public const string EdgeStoreUrl = "https://microsoftedge.microsoft.com/addons/detail/ndbgjmknmoloclffpandjknddfflhhob";
        public const string ChromeStoreUrl = "https://chromewebstore.google.com/detail/pdajaeeococlolmnnncbikdncmkalmoh";

        public static string Folder
        {
            get
            {
                // The legacy data folder's extension copy is preferred whenever it exists,
                // matching where BrandMigration leaves it after moving data. Otherwise the folder
                // lives under the current data folder.
                string legacy = Path.Combine(BrandMigration.LegacyDataDir, "BrowserExtension");
                if (!Directory.Exists(legacy)) return Path.Combine(ServiceStore.BaseFolder, "BrowserExtension");
                return legacy;
            }
        }

        public class BrowserInfo
        {
            public string Name;
            public string Exe;
            public string ExtensionsUrl;
            public string StoreUrl;
        }

        /// <summary>
        /// Each row holds a display name, exe file name, extensions-page address and store address,
        /// read by index in that order. Rows without a store of their own reuse ChromeStoreUrl.
        /// </summary>
        private static readonly string[][] Known = new string[][]
        {
            new string[] { "Chrome", "chrome.exe", "chrome://extensions", ChromeStoreUrl },
            new string[] { "Edge", "msedge.exe", "edge://extensions", EdgeStoreUrl },
            new string[] { "Brave", "brave.exe", "brave://extensions", ChromeStoreUrl },
            new string[] { "Vivaldi", "vivaldi.exe", "vivaldi://extensions", ChromeStoreUrl },
            new string[] { "Opera", "opera.exe", "opera://extensions", ChromeStoreUrl },
        };

        public static List<BrowserInfo> DetectBrowsers()
        {
            List<BrowserInfo> result = new List<BrowserInfo>();
            foreach (string[] k in Known)
            {
                // The per-user App Paths entry takes priority over the machine-wide one. A browser
                // is listed only if its registered exe exists on disk, and the list keeps the
                // table's order.
                string exe = AppPath(Registry.CurrentUser, k[1]) ?? AppPath(Registry.LocalMachine, k[1]);
                if (exe != null && File.Exists(exe))
                {
                    result.Add(new BrowserInfo { Name = k[0], Exe = exe, ExtensionsUrl = k[2], StoreUrl = k[3] });
                }
            }
            return result;
        }

        public static string DefaultBrowserName()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice"))
                {
                    // The ProgId of the user's chosen http handler is mapped to a name by prefix,
                    // ignoring case. A missing key or value, or an unmatched ProgId, gives null.
                    string prog = key == null ? null : key.GetValue("ProgId") as string;
                    if (prog == null) prog = "";
                    string p = prog;
                    if (p.StartsWith("ChromeHTML", StringComparison.OrdinalIgnoreCase)) return "Chrome";
                    if (p.StartsWith("MSEdge", StringComparison.OrdinalIgnoreCase)) return "Edge";
                    if (p.StartsWith("Brave", StringComparison.OrdinalIgnoreCase)) return "Brave";
                    if (p.StartsWith("Vivaldi", StringComparison.OrdinalIgnoreCase)) return "Vivaldi";
                    if (p.StartsWith("Opera", StringComparison.OrdinalIgnoreCase)) return "Opera";
                    if (p.StartsWith("Firefox", StringComparison.OrdinalIgnoreCase)) return "Firefox";
                }
            }
            catch { }
            return null;
        }

        public static bool IsFirefoxInstalled()
        {
            // Uses the same App Paths lookup as DetectBrowsers, with the per-user entry first. The
            // exe must exist on disk.
            string exe = AppPath(Registry.CurrentUser, "firefox.exe") ?? AppPath(Registry.LocalMachine, "firefox.exe");
            return exe != null && File.Exists(exe);
        }

        private static string AppPath(RegistryKey hive, string exeName)
        {
            try
            {
                using (RegistryKey key = hive.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + exeName))
                {
                    // The key's default value holds the exe path. Surrounding whitespace and
                    // double quotes are stripped, and an empty value gives null.
                    string value = key == null ? null : key.GetValue("") as string;
                    if (string.IsNullOrWhiteSpace(value)) return null;
                    return value.Trim().Trim('"');
                }
            }
            catch { return null; }
        }

        public static string Extract()
        {
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                List<string> names = asm.GetManifestResourceNames()
                    .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                    .ToList();
                if (names.Count == 0) return null;
                string folder = Folder;
                foreach (string resource in names)
                {
                    // The text after the prefix becomes a relative path, with both slash kinds
                    // turned into the platform separator.
                    string rel = resource.Substring(ResourcePrefix.Length).Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
                    // Any name containing two dots is skipped, which also drops names where the
                    // dots are not a parent-folder step.
                    if (rel.Contains("..")) continue;
                    string dest = Path.Combine(folder, rel);
                    byte[] data;
                    using (Stream s = asm.GetManifestResourceStream(resource))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        data = ms.ToArray();
                    }
                    if (File.Exists(dest))
                    {
                        byte[] existing = File.ReadAllBytes(dest);
                        // Files whose bytes already match are left untouched, so repeated calls
                        // rewrite only changed files.
                        if (existing.Length == data.Length && existing.SequenceEqual(data)) continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.WriteAllBytes(dest, data);
                }
                // The method returns null when no resource matches or when anything fails, and
                // failures are logged. PrepareInstall treats null as nothing to install.
                return folder;
            }
            catch (Exception ex)
            {
                AppLog.Error("BrowserExtension.Extract", ex);
                return null;
            }
        }

        public static string PrepareInstall(BrowserInfo browser)
        {
            string folder = Extract();
            if (folder == null) return null;
            // A failure to start the browser is logged but does not stop Explorer from opening or
            // the folder from being returned.
            try { using (Process.Start(new ProcessStartInfo(browser.Exe, browser.ExtensionsUrl) { UseShellExecute = false })) { } }
            catch (Exception ex) { AppLog.Error("BrowserExtension.OpenBrowser", ex); }
            try { using (Process.Start("explorer.exe", "\"" + folder + "\"")) { } } catch { }
            return folder;
        }

        public static bool OpenStore(BrowserInfo browser)
        {
            // The store page is opened with the chosen browser's own exe, not the default handler.
            // The result is false for a null browser, a missing store address or a failed start.
            if (browser == null || string.IsNullOrEmpty(browser.StoreUrl)) return false;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(browser.Exe, "\"" + browser.StoreUrl + "\"");
                psi.UseShellExecute = false;
                using (Process.Start(psi)) { }
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("BrowserExtension.OpenStore", ex);
                return false;
            }
        }
    }
}
