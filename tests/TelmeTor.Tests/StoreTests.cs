/*
 * Checks that the service, settings and quick-reply stores round-trip their data inside the temp
 * root TestData sets up, and how each treats a corrupt file: services and replies load empty and
 * leave a .bad file beside them, while settings fall back to defaults. The last test starts a
 * second application domain so that a store picks its folder afresh after a legacy folder has been
 * filled, which lets the move be observed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using TelmeTor.Models;
using TelmeTor.Services;
using Xunit;

namespace TelmeTor.Tests
{
    public class StoreTests
    {
        [Fact]
        public void ServicesAreSavedLoadedAndABrokenFileIsSetAside()
        {
            // Guards the rest of the test: every write must land under the isolated temp root.
            Assert.StartsWith(TestData.Root, ServiceStore.BaseFolder);
            // The second item repeats Id a, and the third has no Id and a null Url. The load keeps
            // two, so the duplicate is dropped while the third gets a new Id and an empty Url.
            ServiceStore.Save(new List<ServiceItem>
            {
                new ServiceItem { Id = "a", Name = "WhatsApp", Url = "https://web.whatsapp.com/", Order = 0 },
                new ServiceItem { Id = "a", Name = "duplicate", Url = "x" },
                new ServiceItem { Name = "", Url = null }
            });
            List<ServiceItem> loaded = ServiceStore.Load();
            Assert.Equal(2, loaded.Count);
            Assert.Equal("https://web.whatsapp.com/", loaded[0].Url);
            Assert.False(string.IsNullOrEmpty(loaded[1].Id));
            Assert.Equal("", loaded[1].Url);

            File.WriteAllText(ServiceStore.ServicesFile, "{ not json");
            Assert.Empty(ServiceStore.Load());
            // A file named services.json followed by some suffix ending in .bad must now be in the
            // data folder.
            Assert.Contains(Directory.GetFiles(ServiceStore.BaseFolder), f => Path.GetFileName(f).StartsWith("services.json.") && f.EndsWith(".bad"));
        }

        [Fact]
        public void SettingsAreSavedLoadedAndABrokenFileGivesDefaults()
        {
            AppSettings s = AppSettings.CreateDefault();
            s.Theme = "Slate";
            s.Language = "FR";
            s.AccountServer = "http://127.0.0.1:5000";
            SettingsStore.Save(s);
            AppSettings loaded = SettingsStore.Load();
            Assert.Equal("Slate", loaded.Theme);
            // The language code comes back in lower case, so FR becomes fr.
            Assert.Equal("fr", loaded.Language);
            Assert.Equal("http://127.0.0.1:5000", loaded.AccountServer);

            File.WriteAllText(SettingsStore.SettingsFile, "[1,2");
            Assert.Equal(AppSettings.CreateDefault().Theme, SettingsStore.Load().Theme);
            // Removed so that later tests sharing the folder start from defaults.
            File.Delete(SettingsStore.SettingsFile);
        }

        [Fact]
        public void QuickRepliesAreSavedLoadedAndABrokenFileIsRecovered()
        {
            QuickReplyStore.Save(new List<QuickReply>
            {
                new QuickReply { Id = "r1", Title = "Hello", Text = "Hello there", Order = 0 }
            });
            Assert.Equal("Hello there", QuickReplyStore.Load().Single().Text);

            File.WriteAllText(QuickReplyStore.RepliesFile, "garbage");
            Assert.Empty(QuickReplyStore.Load());
            Assert.Contains(Directory.GetFiles(ServiceStore.BaseFolder), f => Path.GetFileName(f).StartsWith("quickreplies.json.") && f.EndsWith(".bad"));
        }

        [Fact]
        public void TheOldBrandsDataFolderIsMovedAndItsServicesLoad()
        {
            // The new domain's copy of this module points XDG_DATA_HOME at a fresh folder of its own.
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The same setup information lets the new domain load this test assembly.
            AppDomain fresh = AppDomain.CreateDomain("a new start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // NewStart derives from MarshalByRefObject, so this is a proxy and Run executes
                // inside the new domain.
                var start = (NewStart)fresh.CreateInstanceAndUnwrap(typeof(NewStart).Assembly.FullName, typeof(NewStart).FullName);
                string[] result = start.Run();
                // The store's folder must be the migration's data folder, the legacy folder must
                // be gone, and its one service must load.
                Assert.Equal(result[1], result[0]);
                Assert.Equal(new[] { "False", "WhatsApp" }, result.Skip(2));
            }
            finally
            {
                AppDomain.Unload(fresh);
                // Environment variables are process-wide, so the new domain's initializer changed
                // them here too, and both are put back.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            }
        }
    }

    /// <summary>A start of the program in an application domain of its own, where the data folder is chosen anew.</summary>
    public class NewStart : MarshalByRefObject
    {
        public string[] Run()
        {
            string legacy = BrandMigration.LegacyDataDir;
            Directory.CreateDirectory(legacy);
            using (FileStream fs = File.Create(Path.Combine(legacy, "services.json")))
                new DataContractJsonSerializer(typeof(List<ServiceItem>)).WriteObject(fs,
                    new List<ServiceItem> { new ServiceItem { Id = "wa", Name = "WhatsApp", Url = "https://web.whatsapp.com/" } });
            BrandMigration.AllowDataMove = true;   // as the program's start sets it before the stores load
            return Start();
        }

        /// <summary>Apart from Run, so that the store chooses its folder (when first touched) only after the old one is in place.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string[] Start()
        {
            // Array elements are evaluated left to right, so BaseFolder is touched, and the folder
            // chosen, before the legacy folder's existence is checked and the services are loaded.
            return new[] { ServiceStore.BaseFolder, BrandMigration.DataDir, Directory.Exists(BrandMigration.LegacyDataDir).ToString(),
                string.Join(",", ServiceStore.Load().Select(x => x.Name)) };
        }
    }
}
