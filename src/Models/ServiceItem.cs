/*
 * Describes one web service entry as a data contract: its address, icon, color, workspace
 * membership, pause and wake overrides, mute options and advanced page settings. Preset detection
 * parses Url and compares the normalized host, and the three template checks combine that with
 * CustomIcon, IconChosen and BuiltInIcon. Workspace membership is stored as a primary WorkspaceId
 * plus MoreWorkspaceIds. Every mutator reads the combined list through AllWorkspaceIds and writes
 * back through SetWorkspaces, which keeps the split consistent. Per-service pause values fall back
 * to general values through the helpers ending in Or.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;

namespace TelmeTor.Models
{
    [DataContract]
    public class ServiceItem
    {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Url { get; set; }
        [DataMember] public string IconPath { get; set; }
        [DataMember] public string ColorHex { get; set; }
        [DataMember] public int Order { get; set; }
        [DataMember] public bool CustomIcon { get; set; }

        /// Preset icon this service uses (file name inside Icons).
        [DataMember] public string BuiltInIcon { get; set; }

        /// True once the built-in preset is actually the chosen icon.
        [DataMember] public bool IconChosen { get; set; }

        private string UrlHost()
        {
            Uri uri;
            if (!Uri.TryCreate((Url ?? "").Trim(), UriKind.Absolute, out uri)) return "";
            var host = uri.Host.ToLowerInvariant();
            return host.StartsWith("www.") ? host.Substring(4) : host;
        }

        public bool IsWhatsAppPreset()
        {
            return UrlHost() == "web.whatsapp.com";
        }

        public bool IsTelegramPreset()
        {
            return UrlHost() == "web.telegram.org";
        }

        /// <summary>
        /// A custom icon disables the template. With no chosen preset, or an empty preset name, it
        /// is used; otherwise it is used only for a preset file ending in "_base.png".
        /// </summary>
        public bool UsesTelegramTemplate()
        {
            if (!IsTelegramPreset() || CustomIcon) return false;
            if (!IconChosen || string.IsNullOrEmpty(BuiltInIcon)) return true;
            return BuiltInIcon.EndsWith("_base.png", StringComparison.OrdinalIgnoreCase);
        }

        public bool IsInstagramPreset()
        {
            return UrlHost() == "instagram.com";
        }

        public bool IsInstagram()
        {
            // Plain substring test over the whole URL, looser than the exact host match in
            // IsInstagramPreset.
            return (Url ?? "").IndexOf("instagram.com", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public bool UsesInstagramTemplate()
        {
            if (!IsInstagramPreset() || CustomIcon) return false;
            if (!IconChosen || string.IsNullOrEmpty(BuiltInIcon)) return true;
            return BuiltInIcon.EndsWith("_base.png", StringComparison.OrdinalIgnoreCase);
        }

        public bool UsesWhatsAppTemplate()
        {
            if (!IsWhatsAppPreset() || CustomIcon) return false;
            if (!IconChosen || string.IsNullOrEmpty(BuiltInIcon)) return true;
            return BuiltInIcon.EndsWith("_base.png", StringComparison.OrdinalIgnoreCase);
        }

        [DataMember] public bool LocalOnly { get; set; }
        [DataMember] public string UserAgent { get; set; }
        [DataMember] public string CustomCss { get; set; }
        [DataMember] public string CustomJs { get; set; }
        [DataMember] public bool DisableSpellCheck { get; set; }

        /// Compares just the advanced settings (user agent, CSS, JS, spell check).
        public bool AdvancedDiffers(ServiceItem other)
        {
            // Null and empty strings compare equal below, and Zoom is not part of this comparison.
            if (other == null) return true;
            return (UserAgent ?? "") != (other.UserAgent ?? "")
                || (CustomCss ?? "") != (other.CustomCss ?? "")
                || (CustomJs ?? "") != (other.CustomJs ?? "")
                || DisableSpellCheck != other.DisableSpellCheck;
        }

        [DataMember] public double Zoom { get; set; }

        [DataMember] public string WorkspaceId { get; set; }
        [DataMember] public List<string> MoreWorkspaceIds { get; set; }

        [DataMember]
        public bool NeverHibernate { get; set; }

        /// <summary>
        /// Primary id first, then extras in stored order, skipping empty ids and repeats. A new
        /// list is built on each call, so callers may modify it.
        /// </summary>
        public List<string> AllWorkspaceIds()
        {
            var ids = new List<string>();
            if (!string.IsNullOrEmpty(WorkspaceId)) ids.Add(WorkspaceId);
            if (MoreWorkspaceIds != null)
                foreach (var id in MoreWorkspaceIds)
                    if (!string.IsNullOrEmpty(id) && !ids.Contains(id)) ids.Add(id);
            return ids;
        }

        /// Exact membership — no unassigned fallback.
        public bool InWorkspace(string id)
        {
            return !string.IsNullOrEmpty(id) && AllWorkspaceIds().Contains(id);
        }

        /// First id leads; duplicates drop.
        public void SetWorkspaces(IEnumerable<string> ids)
        {
            // Example: ["a", "", "b", "a"] gives WorkspaceId "a" and MoreWorkspaceIds ["b"]. A
            // single id leaves MoreWorkspaceIds null, and no ids leaves both null.
            var list = (ids ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            WorkspaceId = list.Count > 0 ? list[0] : null;
            MoreWorkspaceIds = list.Count > 1 ? list.Skip(1).ToList() : null;
        }

        public void AddToWorkspace(string id)
        {
            if (string.IsNullOrEmpty(id) || InWorkspace(id)) return;
            var ids = AllWorkspaceIds();
            // Appended last, so the new id becomes primary only when the service had no workspace.
            ids.Add(id);
            SetWorkspaces(ids);
        }

        /// Removing the last one leaves it unassigned (empty everywhere).
        public void RemoveFromWorkspace(string id)
        {
            // Removing the primary promotes the next extra id to WorkspaceId through
            // SetWorkspaces.
            var ids = AllWorkspaceIds();
            ids.Remove(id);
            SetWorkspaces(ids);
        }

        public void MoveToWorkspace(string id)
        {
            // Replaces all memberships with one id; a null or empty id leaves the service
            // unassigned.
            SetWorkspaces(string.IsNullOrEmpty(id) ? new string[0] : new[] { id });
        }
        [DataMember] public bool WaAllowPause { get; set; }

        public bool CanPause()
        {
            // WhatsApp uses the opt-in WaAllowPause flag, which defaults to false, while other
            // services use the opt-out NeverHibernate flag.
            return IsWhatsApp() ? WaAllowPause : !NeverHibernate;
        }

        public void SetPause(bool on)
        {
            if (IsWhatsApp()) WaAllowPause = on; else NeverHibernate = !on;
        }
        [DataMember] public int PauseMinutes { get; set; }
        [DataMember] public int WakeMode { get; set; }
        [DataMember] public int WakeEvery { get; set; }
        [DataMember] public int WakeFor { get; set; }

        public int PauseMinutesOr(int general)
        {
            // Zero or negative means not set, so the general value is used; the other Or helpers
            // follow the same rule.
            return PauseMinutes > 0 ? PauseMinutes : general;
        }

        public bool WakeOr(bool general)
        {
            // WakeMode 0 inherits the general value, 1 forces it on, and any other value forces it
            // off; for example WakeMode 2 with general true gives false.
            return WakeMode == 0 ? general : (WakeMode == 1);
        }

        public int WakeEveryOr(int general)
        {
            return WakeEvery > 0 ? WakeEvery : general;
        }

        public int WakeForOr(int general)
        {
            return WakeFor > 0 ? WakeFor : general;
        }

        public bool HasCustomPause()
        {
            // Any nonzero WakeMode counts, but the numeric overrides count only when positive.
            return PauseMinutes > 0 || WakeMode != 0 || WakeEvery > 0 || WakeFor > 0;
        }
        [DataMember] public bool MuteNotifications { get; set; }
        [DataMember] public bool MuteSound { get; set; }
        [DataMember] public long MuteUntilTicks { get; set; }
        [DataMember] public bool HideBadge { get; set; }
        [DataMember] public bool ExcludeFromTotal { get; set; }
        public bool IsTemporarilyMuted()
        {
            // Compared against local time. Zero means no timed mute, and a past value means it has
            // expired.
            return MuteUntilTicks > 0 && DateTime.Now.Ticks < MuteUntilTicks;
        }
        public bool IsWhatsApp()
        {
            // Substring match anywhere in Url, wider than the exact host test in IsWhatsAppPreset.
            return (Url ?? "").IndexOf("whatsapp", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public ServiceItem Clone()
        {
            // Copies by reference apart from MoreWorkspaceIds, which gets its own list.
            var copy = (ServiceItem)MemberwiseClone();
            copy.MoreWorkspaceIds = MoreWorkspaceIds == null ? null : new List<string>(MoreWorkspaceIds);
            return copy;
        }

        public Color GetColor()
        {
            try
            {
                // FromHtml accepts forms such as "#RRGGBB" or named colors; a parse exception is
                // swallowed so the fallback applies.
                if (!string.IsNullOrWhiteSpace(ColorHex))
                    return ColorTranslator.FromHtml(ColorHex);
            }
            catch
            {
            }
            // Fixed fallback for a blank or unparsable ColorHex.
            return Color.FromArgb(75, 85, 99);
        }

        public static string NewId()
        {
            return "svc_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }
    }
}
