/*
 * Loads and saves the quick-reply list as JSON in the shared data folder. Load passes what it
 * reads through Normalize, and a file that fails to read is copied aside with a timestamped .bad
 * suffix before an empty list is returned. Save writes to a temporary file and then swaps it in,
 * keeping the previous file as .bak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using TelmeTor.Models;

namespace TelmeTor.Services
{
    public static class QuickReplyStore
    {
        public static string RepliesFile { get { return Path.Combine(ServiceStore.BaseFolder, "quickreplies.json"); } }

        public static List<QuickReply> Load()
        {
            if (!File.Exists(RepliesFile)) return new List<QuickReply>();
            try
            {
                using (FileStream fs = File.OpenRead(RepliesFile))
                    return Normalize(new DataContractJsonSerializer(typeof(List<QuickReply>)).ReadObject(fs) as List<QuickReply>);
            }
            catch
            {
                try { File.Copy(RepliesFile, RepliesFile + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bad", true); } catch { }
                return new List<QuickReply>();
            }
        }

        public static List<QuickReply> Normalize(IEnumerable<QuickReply> replies)
        {
            var result = new List<QuickReply>();
            var seen = new HashSet<string>();
            // Replies are processed in stored Order, so the first reply met with a given Id wins
            // and later duplicates are dropped.
            foreach (QuickReply r in (replies ?? new List<QuickReply>()).Where(x => x != null).OrderBy(x => x.Order))
            {
                if (string.IsNullOrWhiteSpace(r.Id)) r.Id = QuickReply.NewId();
                if (!seen.Add(r.Id)) continue;
                if (r.Text == null) r.Text = "";
                // An untitled reply gets the first 30 characters of its text as the title, or the
                // whole text if shorter.
                if (string.IsNullOrWhiteSpace(r.Title)) r.Title = r.Text.Length > 30 ? r.Text.Substring(0, 30) : r.Text;
                r.Shortcut = QuickReply.CleanShortcut(r.Shortcut);
                // A null ServiceIds stays null; otherwise blank and repeated ids are removed.
                if (r.ServiceIds != null) r.ServiceIds = r.ServiceIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
                result.Add(r);
            }
            // Order is renumbered from zero, so values like 5, 5, 9 become 0, 1, 2.
            for (int i = 0; i < result.Count; i++) result[i].Order = i;
            return result;
        }

        public static void Save(List<QuickReply> replies)
        {
            Directory.CreateDirectory(ServiceStore.BaseFolder);
            string temp = RepliesFile + ".tmp";
            using (FileStream fs = File.Create(temp))
                new DataContractJsonSerializer(typeof(List<QuickReply>))
                    .WriteObject(fs, replies ?? new List<QuickReply>());
            // File.Replace swaps in the new file and keeps the old one as .bak; Move is used only
            // on the first save, when there is nothing to replace.
            if (File.Exists(RepliesFile)) File.Replace(temp, RepliesFile, RepliesFile + ".bak");
            else File.Move(temp, RepliesFile);
        }
    }
}
