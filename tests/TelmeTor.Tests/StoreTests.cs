using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            Assert.StartsWith(TestData.Root, ServiceStore.BaseFolder);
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
            Assert.Equal("fr", loaded.Language);
            Assert.Equal("http://127.0.0.1:5000", loaded.AccountServer);

            File.WriteAllText(SettingsStore.SettingsFile, "[1,2");
            Assert.Equal(AppSettings.CreateDefault().Theme, SettingsStore.Load().Theme);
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
            List<QuickReply> recovered = QuickReplyStore.Load();
            Assert.NotNull(recovered);
        }
    }
}
