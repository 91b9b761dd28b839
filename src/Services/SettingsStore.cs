/*
 * Loads and saves AppSettings as settings.json in the shared data folder. Load fills blank or
 * missing fields from AppSettings.CreateDefault or fixed values, so partial files still load. It
 * returns the defaults when the file is missing, holds null or cannot be read, and copies an
 * unreadable file aside as a timestamped .bad file. Save writes a temporary file and swaps it in,
 * keeping a .bak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using TelmeTor.Models;

namespace TelmeTor.Services
{
    public static class SettingsStore
    {
        public static string SettingsFile { get { return Path.Combine(ServiceStore.BaseFolder, "settings.json"); } }

        public static AppSettings Load()
        {
            AppSettings fallback = AppSettings.CreateDefault();
            if (!File.Exists(SettingsFile)) return fallback;
            try
            {
                using (FileStream fs = File.OpenRead(SettingsFile))
                {
                    var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                    AppSettings s = serializer.ReadObject(fs) as AppSettings;
                    // A file holding JSON null deserializes to null and is treated like a missing
                    // file.
                    if (s == null) return fallback;
                    if (string.IsNullOrWhiteSpace(s.Theme)) s.Theme = fallback.Theme;
                    if (string.IsNullOrWhiteSpace(s.SidebarPosition)) s.SidebarPosition = fallback.SidebarPosition;
                    s.Workspaces = AppSettings.NormalizeWorkspaces(s.Workspaces);
                    if (string.IsNullOrWhiteSpace(s.UpdateMode)) s.UpdateMode = "Ask";
                    // A missing language becomes "ar"; any other value goes through L.Normalize.
                    s.Language = string.IsNullOrWhiteSpace(s.Language) ? "ar" : L.Normalize(s.Language);
                    // Files without TeamEnabled infer it from whether a team name is set, and that
                    // result then picks either all sync items or only the defaults.
                    if (!s.TeamEnabled.HasValue) s.TeamEnabled = !string.IsNullOrWhiteSpace(s.TeamName);
                    if (s.TeamSyncItems == null)
                        s.TeamSyncItems = new List<string>(s.TeamEnabled.GetValueOrDefault() ? AppSettings.AllTeamSyncItems : AppSettings.DefaultTeamSyncItems);

                    // Expansion runs on every load, including lists read straight from the file.
                    s.TeamSyncItems = AppSettings.ExpandTeamSyncItems(s.TeamSyncItems);
                    return s;
                }
            }
            catch
            {
                try { File.Copy(SettingsFile, SettingsFile + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bad", true); } catch { }
                return fallback;
            }
        }

        public static void Save(AppSettings settings)
        {
            Directory.CreateDirectory(ServiceStore.BaseFolder);
            string temp = SettingsFile + ".tmp";
            using (FileStream fs = File.Create(temp))
            {
                new DataContractJsonSerializer(typeof(AppSettings)).WriteObject(fs, settings);
            }
            // The .bak keeps the settings from before this save.
            if (File.Exists(SettingsFile)) File.Replace(temp, SettingsFile, SettingsFile + ".bak");
            else File.Move(temp, SettingsFile);
        }
    }
}
