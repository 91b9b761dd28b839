/*
 * Holds the application's persisted settings as a data contract, plus helpers that resolve
 * effective values from several layered sources. When stored data is deserialized, the
 * OnDeserializing hook runs SetDefaults first, so any member missing from the data keeps its
 * default. CreateDefault builds a fresh instance that also sets the language, turns team sync off
 * and fills the default sync list. Team sync is driven by string keys: the three static arrays
 * list them, ExpandTeamSyncItems turns group names into keys, and SyncsTeam checks a key against
 * TeamEnabled and TeamSyncItems. Clone returns a copy whose string lists and workspaces can be
 * edited without touching the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using TelmeTor.Services;

namespace TelmeTor.Models
{
    [DataContract]
    public class AppSettings
    {
        [DataMember] public string Theme { get; set; }
        [DataMember] public string SidebarPosition { get; set; }
        [DataMember] public bool StartWithWindows { get; set; }
        [DataMember] public bool StartMinimized { get; set; }
        [DataMember] public bool MinimizeToTray { get; set; }
        [DataMember] public bool AllowWhatsApp { get; set; }
        [DataMember] public string DefaultCountryCode { get; set; }
        [DataMember] public string PhonePrefixRules { get; set; }
        [DataMember] public string SharedFolder { get; set; }
        [DataMember] public string TeamName { get; set; }
        [DataMember] public long TeamRevision { get; set; }
        [DataMember] public string TeamWriteId { get; set; }
        [DataMember] public string AccountServer { get; set; }
        [DataMember] public bool TeamPendingPush { get; set; }
        [DataMember] public List<string> TeamKnownIds { get; set; }
        [DataMember] public List<string> HiddenServiceIds { get; set; }
        [DataMember] public TeamSettings TeamSeen { get; set; }
        [DataMember] public string UpdateMode { get; set; }
        [DataMember] public List<string> PendingProfileDeletes { get; set; }
        [DataMember] public int WindowX { get; set; }
        [DataMember] public int WindowY { get; set; }
        [DataMember] public int WindowW { get; set; }
        [DataMember] public int WindowH { get; set; }
        [DataMember] public bool WindowMaximized { get; set; }
        [DataMember] public List<string> TipsShown { get; set; }
        [DataMember] public bool DeveloperMode { get; set; }
        [DataMember] public bool LockedAtExit { get; set; }
        [DataMember] public string RecoveryHash { get; set; }
        [DataMember] public string RecoverySalt { get; set; }
        /// <summary>
        /// Nullable, and null counts as false in both SyncsTeam and the last fallback of
        /// IsTeamLicense.
        /// </summary>
        [DataMember] public bool? TeamEnabled { get; set; }
        [DataMember] public List<string> TeamSyncItems { get; set; }
        [DataMember] public string LicenseType { get; set; }
        [DataMember] public int LicenseReminderStep { get; set; }
        [DataMember] public string LicenseFreeNoticeFor { get; set; }
        [DataMember] public List<string> LicenseKeepServiceIds { get; set; }
        [DataMember] public long LicenseFreeSinceTicks { get; set; }
        [DataMember] public bool FirstRunUpdateDone { get; set; }
        [DataMember] public string LastAccountKey { get; set; }
        [DataMember] public List<string> LicenseTrialSeenFor { get; set; }

        /// <summary>
        /// Exactly DefaultTeamSyncItems followed by SettingsTeamSyncItems, 3 + 13 = 16 keys.
        /// </summary>
        public static readonly string[] AllTeamSyncItems =
        {
            "workspaces", "services", "replies", "theme", "sidebar", "iconSize", "language",
            "startWithWindows", "startMinimized", "minimizeToTray", "countryCode", "prefixRules",
            "waAutoRefresh", "waHideBanner", "updateMode", "recovery"
        };

        /// <summary>
        /// Content items synced when team mode is first set up; CreateDefault copies this array
        /// into TeamSyncItems.
        /// </summary>
        public static readonly string[] DefaultTeamSyncItems = { "workspaces", "services", "replies" };

        /// <summary>
        /// Setting keys only, without workspaces, services and replies; SyncsAnyTeamSetting tests
        /// just these.
        /// </summary>
        public static readonly string[] SettingsTeamSyncItems =
        {
            "theme", "sidebar", "iconSize", "language", "startWithWindows", "startMinimized",
            "minimizeToTray", "countryCode", "prefixRules", "waAutoRefresh", "waHideBanner",
            "updateMode", "recovery"
        };

        /// <summary>
        /// Resolves in strict precedence: a value from LicenseManager.TeamFeatures wins outright,
        /// then the stored LicenseType ("Team" or "Standard", any case), and only then the
        /// TeamEnabled flag.
        /// </summary>
        public bool IsTeamLicense()
        {
            var features = LicenseManager.TeamFeatures;
            if (features.HasValue) return features.Value;
            if (string.Equals(LicenseType, "Team", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(LicenseType, "Standard", StringComparison.OrdinalIgnoreCase)) return false;
            // Reached for an unknown or null LicenseType, so an unset TeamEnabled yields false.
            return TeamEnabled.GetValueOrDefault();
        }

        /// <summary>
        /// Turns group names into their member keys, keeping first-seen order and dropping empty
        /// and repeated keys; for example ["appearance", "theme", "phone"] gives ["theme",
        /// "sidebar", "iconSize", "countryCode", "prefixRules"], and null input gives an empty
        /// list.
        /// </summary>
        public static List<string> ExpandTeamSyncItems(IEnumerable<string> items)
        {
            var result = new List<string>();
            foreach (var item in items ?? new string[0])
            {
                string[] expanded;
                if (item == "appearance")
                    expanded = new[] { "theme", "sidebar", "iconSize" };
                else if (item == "startup")
                    expanded = new[] { "startWithWindows", "startMinimized", "minimizeToTray" };
                else if (item == "phone")
                    expanded = new[] { "countryCode", "prefixRules" };
                else
                    expanded = new[] { item };

                // The Contains check is linear per key, which is fine for lists this short.
                foreach (var key in expanded)
                    if (!string.IsNullOrEmpty(key) && !result.Contains(key)) result.Add(key);
            }
            return result;
        }

        public bool SyncsTeam(string item)
        {
            // Needs both team mode on and the key listed; a null TeamEnabled or TeamSyncItems
            // makes every key report false.
            return TeamEnabled.GetValueOrDefault() && TeamSyncItems != null && TeamSyncItems.Contains(item);
        }

        public bool SyncsAnyTeamSetting()
        {
            // Workspaces, services and replies are not checked here, so a team syncing only
            // content returns false.
            return SettingsTeamSyncItems.Any(SyncsTeam);
        }

        /// <summary>
        /// Team-supplied value; null means the team left it unset.
        /// </summary>
        [DataMember] public bool? WaAutoRefreshTeam { get; set; }
        /// <summary>
        /// Local override: "On" or "Off" (exact, case-sensitive) beats the team value, and anything
        /// else defers to it.
        /// </summary>
        [DataMember] public string WaAutoRefreshLocal { get; set; }

        /// <summary>
        /// Resolution order: null settings gives true, then the local override, then the team
        /// value, which defaults to true when unset.
        /// </summary>
        public static bool EffectiveWaAutoRefresh(AppSettings s)
        {
            if (s == null) return true;
            if (s.WaAutoRefreshLocal == "On") return true;
            if (s.WaAutoRefreshLocal == "Off") return false;
            return s.WaAutoRefreshTeam.GetValueOrDefault(true);
        }

        [DataMember] public bool? WaHideDesktopBanner { get; set; }

        public static bool EffectiveWaHideBanner(AppSettings s)
        {
            // Checked before the settings object, so a free licence always gives false, even when
            // s is null.
            if (LicenseManager.IsFree) return false;
            // A null settings object or an unset flag both resolve to true.
            return s == null || s.WaHideDesktopBanner.GetValueOrDefault(true);
        }

        [DataMember] public bool HibernateEnabled { get; set; }
        [DataMember] public int HibernateMinutes { get; set; }
        [DataMember] public bool HibernateWakeEnabled { get; set; }
        [DataMember] public int HibernateWakeEvery { get; set; }
        [DataMember] public int HibernateWakeFor { get; set; }
        [DataMember] public List<WorkspaceItem> Workspaces { get; set; }
        [DataMember] public string ActiveWorkspaceId { get; set; }
        [DataMember] public string IconSize { get; set; }
        [DataMember] public bool NotificationsEnabled { get; set; }
        [DataMember] public bool MuteSounds { get; set; }
        [DataMember] public long DndUntilTicks { get; set; }
        [DataMember] public bool DndScheduleEnabled { get; set; }
        [DataMember] public int DndStartMinutes { get; set; }
        [DataMember] public int DndEndMinutes { get; set; }
        [DataMember] public bool LockEnabled { get; set; }
        [DataMember] public bool LockOnStartup { get; set; }
        [DataMember] public string PasswordHash { get; set; }
        [DataMember] public string PasswordSalt { get; set; }
        [DataMember] public string LockInputLanguage { get; set; }
        [DataMember] public long LastBrowserLinkTicks { get; set; }
        [DataMember] public string Language { get; set; }

        /// <summary>
        /// DataContractSerializer does not run constructors, and this hook runs before members are
        /// read, so values present in the stored data overwrite these defaults.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        /// <summary>
        /// Language, TeamEnabled and TeamSyncItems are not set here, so data that lacks them stays
        /// null after deserializing.
        /// </summary>
        private void SetDefaults()
        {
            Theme = "Dark";
            SidebarPosition = "Left";
            MinimizeToTray = true;
            IconSize = "Normal";
            NotificationsEnabled = true;
            // 1320 and 480 minutes are 22 and 8 hours, so the start value is larger than the end
            // value.
            DndStartMinutes = 1320;
            DndEndMinutes = 480;
            HibernateMinutes = 30;
            HibernateWakeEnabled = true;
            HibernateWakeEvery = 60;
            HibernateWakeFor = 3;
            AllowWhatsApp = true;
            DefaultCountryCode = "963";
            PhonePrefixRules = "09=963, 06=31";
            UpdateMode = "Ask";
            Workspaces = new List<WorkspaceItem>();
        }

        /// <summary>
        /// A new object from the constructor has every field at its type default, so SetDefaults
        /// must run before the extra first-run values are set.
        /// </summary>
        public static AppSettings CreateDefault()
        {
            var settings = new AppSettings();
            settings.SetDefaults();
            settings.Language = "en";
            settings.TeamEnabled = false;
            // A fresh list is used so that edits never reach the shared static array.
            settings.TeamSyncItems = new List<string>(DefaultTeamSyncItems);
            return settings;
        }

        /// <summary>
        /// Keeps the first item for each non-blank Id and drops nulls, blank ids and later
        /// duplicates, preserving order.
        /// </summary>
        public static List<WorkspaceItem> NormalizeWorkspaces(IEnumerable<WorkspaceItem> list)
        {
            var result = new List<WorkspaceItem>();
            var seen = new HashSet<string>();
            foreach (var w in list ?? new List<WorkspaceItem>())
            {
                if (w == null || string.IsNullOrWhiteSpace(w.Id) || !seen.Add(w.Id)) continue;
                // Changes the caller's item in place, giving a blank name a fixed placeholder.
                if (string.IsNullOrWhiteSpace(w.Name)) w.Name = "قسم";
                result.Add(w);
            }
            return result;
        }

        public AppSettings Clone()
        {
            // MemberwiseClone copies references, so each list below is replaced. TeamSeen is not
            // replaced and stays shared with the original.
            var copy = (AppSettings)MemberwiseClone();
            // A null Workspaces becomes an empty list in the copy, and each workspace is cloned
            // individually.
            copy.Workspaces = (Workspaces ?? new List<WorkspaceItem>()).Select(w => w.Clone()).ToList();
            copy.TeamKnownIds = TeamKnownIds == null ? null : new List<string>(TeamKnownIds);
            copy.TeamSyncItems = TeamSyncItems == null ? null : new List<string>(TeamSyncItems);
            copy.HiddenServiceIds = HiddenServiceIds == null ? null : new List<string>(HiddenServiceIds);
            copy.PendingProfileDeletes = PendingProfileDeletes == null ? null : new List<string>(PendingProfileDeletes);
            copy.TipsShown = TipsShown == null ? null : new List<string>(TipsShown);
            copy.LicenseKeepServiceIds = LicenseKeepServiceIds == null ? null : new List<string>(LicenseKeepServiceIds);
            copy.LicenseTrialSeenFor = LicenseTrialSeenFor == null ? null : new List<string>(LicenseTrialSeenFor);
            return copy;
        }
    }
}
