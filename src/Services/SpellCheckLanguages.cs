using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace TelmeTor.Services
{
    /// <summary>
    /// The languages the pages' spell checker can use: the ones installed in Windows for this
    /// user, which the browser engine's checker follows.
    /// </summary>
    public static class SpellCheckLanguages
    {
        /// <summary>Status lines for the settings page (starting with ✓ or ✗) with a tooltip each.</summary>
        public static List<KeyValuePair<string, string>> StatusGroups()
        {
            var result = new List<KeyValuePair<string, string>>();
            List<string> tags = InstalledTags();
            if (tags.Count == 0)
            {
                result.Add(new KeyValuePair<string, string>("✗ " + L.T("لم يُعثر على لغات مثبتة في Windows"), null));
                return result;
            }
            result.Add(new KeyValuePair<string, string>("✓ " + string.Join("، ", tags.Select(DisplayName)), string.Join(", ", tags)));
            return result;
        }

        public static void OpenWindowsLanguageSettings()
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:regionlanguage") { UseShellExecute = true }); }
            catch (Exception ex) { AppLog.Error("SpellCheckLanguages.Open", ex); }
        }

        private static List<string> InstalledTags()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Control Panel\\International\\User Profile"))
                {
                    string[] langs = key == null ? null : key.GetValue("Languages") as string[];
                    return (langs ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
                }
            }
            catch { return new List<string>(); }
        }

        private static string DisplayName(string tag)
        {
            try { return CultureInfo.GetCultureInfo(tag).NativeName; }
            catch { return tag; }
        }
    }
}
