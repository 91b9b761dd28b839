/*
 * Holds a serializable snapshot of device settings so they can be carried between devices signed
 * in to the same account. From(AppSettings) captures every field. From(AppSettings, fallback,
 * items) captures only the chosen keys and fills the rest from a fallback. The two ApplyTo
 * overloads copy values back into an AppSettings. The same item keys ("theme", "sidebar",
 * "recovery" and so on) tie ValueOf and the selective overloads together, so a new setting needs
 * its key in each of them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelmeTor.Models
{
    /// <summary>
    /// عيّنة لأبرز إعدادات الحساب حتى تُطبَّق على كل جهاز دخل بالحساب نفسه. الحقول غير
    /// المضبوطة (null) تُترك كما هي عند التطبيق، فتبقى إعدادات الجهاز الحالي بدل أن تُمحى.
    /// </summary>
    [DataContract]
    public class TeamSettings
    {
        /// <summary>
        /// Empty or null strings in Theme, SidebarPosition, UpdateMode, Language and IconSize are
        /// skipped by both ApplyTo overloads, so they never blank a device value.
        /// </summary>
        [DataMember] public string Theme { get; set; }
        [DataMember] public string SidebarPosition { get; set; }
        /// <summary>
        /// These plain bools have no unset state: ApplyTo always writes them, so a snapshot's false
        /// overrides a device's true.
        /// </summary>
        [DataMember] public bool StartWithWindows { get; set; }
        [DataMember] public bool StartMinimized { get; set; }
        [DataMember] public bool MinimizeToTray { get; set; }
        /// <summary>
        /// DefaultCountryCode and PhonePrefixRules are checked only against null, so an empty
        /// string is applied and clears the device value.
        /// </summary>
        [DataMember] public string DefaultCountryCode { get; set; }
        [DataMember] public string PhonePrefixRules { get; set; }
        [DataMember] public string UpdateMode { get; set; }
        /// <summary>بصمة إجابة استعادة الكلمة \u2014 تُحفظ جزءاً من إعدادات الفريق
        /// وتُنسخ كما هي إلى AppSettings على كل جهاز.</summary>
        [DataMember] public string RecoveryHash { get; set; }
        /// <summary>
        /// Hash and salt travel together under the single key "recovery"; ApplyTo copies both even
        /// when null, which clears them on the device.
        /// </summary>
        [DataMember] public string RecoverySalt { get; set; }
        /// <summary>لغة الواجهة ("ar" أو "en").</summary>
        [DataMember] public string Language { get; set; }
        /// <summary>تفعيل التحديث التلقائي لواتساب. null يعني أن الإعداد لم يضبط بعد
        /// (لا تغيير عند التطبيق).</summary>
        [DataMember] public bool? WaAutoRefresh { get; set; }
        /// <summary>إخفاء شريط تثبيت تطبيق واتساب. null = لم يضبط.</summary>
        [DataMember] public bool? WaHideBanner { get; set; }
        /// <summary>الحجم العام للأيقونات ("Small" | "Medium" | "Large" | "ExtraLarge").</summary>
        [DataMember] public string IconSize { get; set; }

        /// <summary>
        /// MemberwiseClone is enough because every member is a string, bool or nullable bool, so
        /// the copy shares nothing mutable with the original.
        /// </summary>
        public TeamSettings Clone()
        {
            return (TeamSettings)MemberwiseClone();
        }

        /// <summary>يقرأ قيمة عنصر واحد من العيّنة كنص؛ null إن لم يكن مضبوطاً (لا يعتبر اختلافاً).</summary>
        public static string ValueOf(TeamSettings ts, string item)
        {
            if (ts == null) return null;
            // Keys here match those of the selective From and ApplyTo. Empty strings collapse to
            // null so they don't count as a difference. Bools always give "True" or "False".
            // countryCode and prefixRules pass through as stored, so empty stays empty. language
            // goes through L.Normalize first. Any other key, including "recovery", yields null.
            switch (item)
            {
                case "theme": return string.IsNullOrEmpty(ts.Theme) ? null : ts.Theme;
                case "sidebar": return string.IsNullOrEmpty(ts.SidebarPosition) ? null : ts.SidebarPosition;
                case "iconSize": return string.IsNullOrEmpty(ts.IconSize) ? null : ts.IconSize;
                case "language": return string.IsNullOrEmpty(ts.Language) ? null : Services.L.Normalize(ts.Language);
                case "startWithWindows": return ts.StartWithWindows.ToString();
                case "startMinimized": return ts.StartMinimized.ToString();
                case "minimizeToTray": return ts.MinimizeToTray.ToString();
                case "countryCode": return ts.DefaultCountryCode;
                case "prefixRules": return ts.PhonePrefixRules;
                case "waAutoRefresh": return ts.WaAutoRefresh == null ? null : ts.WaAutoRefresh.Value.ToString();
                case "waHideBanner": return ts.WaHideBanner == null ? null : ts.WaHideBanner.Value.ToString();
                case "updateMode": return string.IsNullOrEmpty(ts.UpdateMode) ? null : ts.UpdateMode;
                default: return null;
            }
        }

        /// <summary>
        /// Null device values for the two WhatsApp options become true, so a snapshot made here
        /// always has both set; for example, WaAutoRefreshTeam null gives WaAutoRefresh true.
        /// </summary>
        public static TeamSettings From(AppSettings s)
        {
            if (s == null) return null;
            return new TeamSettings
            {
                Theme = s.Theme,
                SidebarPosition = s.SidebarPosition,
                StartWithWindows = s.StartWithWindows,
                StartMinimized = s.StartMinimized,
                MinimizeToTray = s.MinimizeToTray,
                DefaultCountryCode = s.DefaultCountryCode,
                PhonePrefixRules = s.PhonePrefixRules,
                UpdateMode = s.UpdateMode,
                RecoveryHash = s.RecoveryHash,
                RecoverySalt = s.RecoverySalt,
                Language = s.Language,
                WaAutoRefresh = s.WaAutoRefreshTeam ?? true,
                WaHideBanner = s.WaHideDesktopBanner ?? true,
                IconSize = s.IconSize
            };
        }

        /// <summary>ينسخ القيم غير الفارغة إلى إعدادات الجهاز (لا يحفظها ولا يطبقها على النظام).</summary>
        public void ApplyTo(AppSettings s)
        {
            if (s == null) return;
            if (!string.IsNullOrEmpty(Theme)) s.Theme = Theme;
            if (!string.IsNullOrEmpty(SidebarPosition)) s.SidebarPosition = SidebarPosition;
            s.StartWithWindows = StartWithWindows;
            s.StartMinimized = StartMinimized;
            s.MinimizeToTray = MinimizeToTray;
            if (DefaultCountryCode != null) s.DefaultCountryCode = DefaultCountryCode;
            if (PhonePrefixRules != null) s.PhonePrefixRules = PhonePrefixRules;
            if (!string.IsNullOrEmpty(UpdateMode)) s.UpdateMode = UpdateMode;
            // بصمة الاسترداد تُنسخ كما هي حتى تعمل الكلمة المؤقتة على الجهاز الجديد.
            s.RecoveryHash = RecoveryHash;
            s.RecoverySalt = RecoverySalt;
            if (!string.IsNullOrEmpty(Language)) s.Language = TelmeTor.Services.L.Normalize(Language);
            // Nullable flags change the device only when set; From(AppSettings) never leaves them
            // null, but a snapshot deserialized without these members can.
            if (WaAutoRefresh != null) s.WaAutoRefreshTeam = WaAutoRefresh.Value;
            if (WaHideBanner != null) s.WaHideDesktopBanner = WaHideBanner.Value;
            if (!string.IsNullOrEmpty(IconSize)) s.IconSize = IconSize;
        }
        /// <summary>عيّنة من إعدادات الجهاز لمفاتيح محدّدة فقط (لسحب عيّنة من القائمة).
        /// المفاتيح غير المختارة تُبقى بقيم fallback.</summary>
        public static TeamSettings From(AppSettings s, TeamSettings fallback, ICollection<string> items)
        {
            if (s == null) return null;
            // Takes a full device snapshot, then copies each field from it only when its key is
            // selected and otherwise from fb. With fallback null, unselected strings and nullables
            // end up null and bools false. With items null nothing is selected, so the result
            // copies fb. Example: items {"theme"} and fallback null give the device's Theme with
            // every other field at its default.
            var all = From(s);
            var fb = fallback ?? new TeamSettings();
            Func<string, bool> has = k => items != null && items.Contains(k);
            return new TeamSettings
            {
                Theme = has("theme") ? all.Theme : fb.Theme,
                SidebarPosition = has("sidebar") ? all.SidebarPosition : fb.SidebarPosition,
                IconSize = has("iconSize") ? all.IconSize : fb.IconSize,
                StartWithWindows = has("startWithWindows") ? all.StartWithWindows : fb.StartWithWindows,
                StartMinimized = has("startMinimized") ? all.StartMinimized : fb.StartMinimized,
                MinimizeToTray = has("minimizeToTray") ? all.MinimizeToTray : fb.MinimizeToTray,
                DefaultCountryCode = has("countryCode") ? all.DefaultCountryCode : fb.DefaultCountryCode,
                PhonePrefixRules = has("prefixRules") ? all.PhonePrefixRules : fb.PhonePrefixRules,
                Language = has("language") ? all.Language : fb.Language,
                WaAutoRefresh = has("waAutoRefresh") ? all.WaAutoRefresh : fb.WaAutoRefresh,
                WaHideBanner = has("waHideBanner") ? all.WaHideBanner : fb.WaHideBanner,
                UpdateMode = has("updateMode") ? all.UpdateMode : fb.UpdateMode,
                RecoveryHash = has("recovery") ? all.RecoveryHash : fb.RecoveryHash,
                RecoverySalt = has("recovery") ? all.RecoverySalt : fb.RecoverySalt
            };
        }

        /// <summary>يطبق فقط المفاتيح المختارة (سحب عيّنة من القائمة).</summary>
        public void ApplyTo(AppSettings s, ICollection<string> items)
        {
            // A null items list returns at once, the same outcome as an empty one; each field
            // needs its key present and then follows the same empty and null rules as the full
            // ApplyTo.
            if (s == null || items == null) return;
            if (items.Contains("theme") && !string.IsNullOrEmpty(Theme)) s.Theme = Theme;
            if (items.Contains("sidebar") && !string.IsNullOrEmpty(SidebarPosition)) s.SidebarPosition = SidebarPosition;
            if (items.Contains("iconSize") && !string.IsNullOrEmpty(IconSize)) s.IconSize = IconSize;
            if (items.Contains("startWithWindows")) s.StartWithWindows = StartWithWindows;
            if (items.Contains("startMinimized")) s.StartMinimized = StartMinimized;
            if (items.Contains("minimizeToTray")) s.MinimizeToTray = MinimizeToTray;
            if (items.Contains("countryCode") && DefaultCountryCode != null) s.DefaultCountryCode = DefaultCountryCode;
            if (items.Contains("prefixRules") && PhonePrefixRules != null) s.PhonePrefixRules = PhonePrefixRules;
            if (items.Contains("updateMode") && !string.IsNullOrEmpty(UpdateMode)) s.UpdateMode = UpdateMode;
            // Selecting "recovery" copies hash and salt as a pair, nulls included.
            if (items.Contains("recovery"))
            {
                s.RecoveryHash = RecoveryHash;
                s.RecoverySalt = RecoverySalt;
            }
            if (items.Contains("language") && !string.IsNullOrEmpty(Language))
                s.Language = TelmeTor.Services.L.Normalize(Language);
            if (items.Contains("waAutoRefresh") && WaAutoRefresh != null) s.WaAutoRefreshTeam = WaAutoRefresh.Value;
            if (items.Contains("waHideBanner") && WaHideBanner != null) s.WaHideDesktopBanner = WaHideBanner.Value;
        }
    }
}
