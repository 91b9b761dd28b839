/*
 * Stores a per-account settings snapshot (services, workspaces, active workspace, quick replies
 * and kept service ids) as JSON under a profiles folder in ServiceStore.BaseFolder. Key turns an
 * account into a trimmed lowercase email, falling back to the name. That key is hashed to pick the
 * file name. Save stamps the snapshot and writes it through a temporary file. Load returns null
 * when the file is missing or cannot be read, and logs any read error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using TelmeTor.Models;

namespace TelmeTor.Services
{
    // لقطة إعدادات حسب الحساب: الخدمات المُضافة للحساب،
    // ومساحات العمل، والردود السريعة.
    [DataContract]
    public class AccountProfileData
    {
        [DataMember] public string Account { get; set; }
        [DataMember] public DateTime SavedAt { get; set; }
        [DataMember] public List<ServiceItem> Services { get; set; }
        [DataMember] public List<WorkspaceItem> Workspaces { get; set; }
        [DataMember] public string ActiveWorkspaceId { get; set; }
        [DataMember] public List<QuickReply> QuickReplies { get; set; }
        [DataMember] public List<string> KeepServiceIds { get; set; }
    }

    public static class AccountProfiles
    {
        static string Dir => Path.Combine(ServiceStore.BaseFolder, "profiles");

        // مفتاح الحساب: البريد هو المفتاح الأساسي لحفظ بيئة العمل،
        // والاسم احتياط عند غياب البريد.
        public static string Key(AccountInfo a)
        {
            if (a == null) return null;
            var k = (a.Email ?? a.Name ?? "").Trim().ToLowerInvariant();
            return k.Length > 0 ? k : null;
        }

        static string FileFor(string key)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var b = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key ?? ""));
                var sb = new System.Text.StringBuilder();
                // Only the first 12 hash bytes are kept, giving 24 hex characters per file name,
                // so the account text itself never appears on disk.
                for (int i = 0; i < 12; i++) sb.Append(b[i].ToString("x2"));
                return Path.Combine(Dir, sb + ".json");
            }
        }

        public static bool Exists(string key) =>
            !string.IsNullOrEmpty(key) && File.Exists(FileFor(key));

        public static void Save(string key, AccountProfileData d)
        {
            if (string.IsNullOrEmpty(key) || d == null) return;
            // Whatever Account and SavedAt the caller set are overwritten, so the stored key
            // always matches the file it lives in.
            d.Account = key;
            d.SavedAt = DateTime.Now;
            Directory.CreateDirectory(Dir);
            var path = FileFor(key);
            var tmp = path + ".tmp";
            var ser = new DataContractJsonSerializer(typeof(AccountProfileData));
            // Writing to .tmp first and then replacing or moving means a failed write leaves the
            // previous profile file in place; exceptions here reach the caller, unlike in Load.
            using (var fs = File.Create(tmp)) ser.WriteObject(fs, d);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        public static AccountProfileData Load(string key)
        {
            try
            {
                if (!Exists(key)) return null;
                var ser = new DataContractJsonSerializer(typeof(AccountProfileData));
                using (var fs = File.OpenRead(FileFor(key)))
                    return ser.ReadObject(fs) as AccountProfileData;
            }
            catch (Exception ex) { AppLog.Error("AccountProfiles.Load", ex); return null; }
        }
    }
}
