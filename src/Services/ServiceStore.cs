/*
 * Loads and saves the service list as services.json in the data folder that
 * BrandMigration.ResolveDataFolder picks once, and builds each service's profile folder path under
 * it. Load runs entries through Normalize and rewrites each IconPath through
 * BrandMigration.FixDataPath. An unreadable file is copied aside as a timestamped .bad file, and
 * an empty list is returned. Save writes a temporary file and swaps it in, keeping a .bak of the
 * previous one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using TelmeTor.Models;

namespace TelmeTor.Services
{
    public static class ServiceStore
    {
        /// <summary>
        /// Resolved once when the class is first used; QuickReplyStore and SettingsStore build
        /// their paths from it too.
        /// </summary>
        public static readonly string BaseFolder = BrandMigration.ResolveDataFolder();
        public static string ServicesFile { get { return Path.Combine(BaseFolder, "services.json"); } }
        /// <summary>
        /// The service id is used directly as a folder name under Profiles.
        /// </summary>
        public static string GetProfileFolder(string serviceId) { return Path.Combine(BaseFolder, "Profiles", serviceId); }

        public static List<ServiceItem> Load()
        {
            if (!File.Exists(ServicesFile)) return new List<ServiceItem>();
            try
            {
                using (FileStream fs = File.OpenRead(ServicesFile))
                {
                    var serializer = new DataContractJsonSerializer(typeof(List<ServiceItem>));
                    List<ServiceItem> list = Normalize(serializer.ReadObject(fs) as List<ServiceItem>);
                    foreach (ServiceItem svc in list) svc.IconPath = BrandMigration.FixDataPath(svc.IconPath, BaseFolder);
                    return list;
                }
            }
            catch
            {
                // The copy is best effort; if it fails, the empty list is still returned.
                try { File.Copy(ServicesFile, ServicesFile + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bad", true); } catch { }
                return new List<ServiceItem>();
            }
        }

        public static List<ServiceItem> Normalize(IEnumerable<ServiceItem> services)
        {
            var result = new List<ServiceItem>();
            var seenIds = new HashSet<string>();
            // Stored order is kept, and the first of any duplicate ids wins.
            foreach (ServiceItem svc in services ?? new List<ServiceItem>())
            {
                if (svc == null) continue;
                if (string.IsNullOrWhiteSpace(svc.Id)) svc.Id = ServiceItem.NewId();
                if (!seenIds.Add(svc.Id)) continue;
                // Blank names get a fixed default label and a null Url becomes empty, so callers
                // can rely on both being non-null.
                if (string.IsNullOrWhiteSpace(svc.Name)) svc.Name = "خدمة";
                if (svc.Url == null) svc.Url = "";
                result.Add(svc);
            }
            return result;
        }

        public static void Save(List<ServiceItem> services)
        {
            Directory.CreateDirectory(BaseFolder);
            string temp = ServicesFile + ".tmp";
            using (FileStream fs = File.Create(temp))
            {
                // The list is written as given, without normalizing.
                new DataContractJsonSerializer(typeof(List<ServiceItem>)).WriteObject(fs, services);
            }
            if (File.Exists(ServicesFile)) File.Replace(temp, ServicesFile, ServicesFile + ".bak");
            else File.Move(temp, ServicesFile);
        }
    }
}
