using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using TelmeTor.Controls;
using TelmeTor.Forms;
using TelmeTor.Models;
using TelmeTor.Services;
using TelmeTor.StandIns;
using Xunit;

namespace TelmeTor.Tests
{
    /// <summary>The main window as the program builds it, against the account-server stand-in.</summary>
    public class MainFormTests
    {
        private static StandInServer Fresh()
        {
            AccountService.SignOut();
            foreach (string f in new[] { ServiceStore.ServicesFile, SettingsStore.SettingsFile })
                if (File.Exists(f)) File.Delete(f);
            StandInServer server = AccountTests.StartServer();
            AppSettings s = AppSettings.CreateDefault();
            s.AccountServer = server.Url;
            s.FirstRunUpdateDone = true;
            SettingsStore.Save(s);
            return server;
        }

        private static MainForm Open()
        {
            var form = new MainForm();
            form.Show();
            Pump();
            return form;
        }

        private static void Pump()
        {
            for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>Runs the action on the first dialog of type T that opens, from inside its modal loop.</summary>
        private static Timer OnDialog<T>(Action<T> act) where T : Form
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                T dlg = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (dlg == null) return;
                timer.Stop();
                act(dlg);
            };
            timer.Start();
            return timer;
        }

        private static void AddService(MainForm form, bool expectDialog)
        {
            bool added = false, refused = false;
            using (OnDialog<AddServiceForm>(d => { added = true; d.AcceptButton.PerformClick(); }))
            using (OnDialog<UpgradeForm>(d => { refused = true; d.Close(); }))
                Field<Button>(form, "btnAdd").PerformClick();
            Pump();
            Assert.Equal(expectDialog, added);
            Assert.Equal(!expectDialog, refused);
        }

        [Fact]
        public void WithoutAnAccountTheWindowOpensAtTheSignInGate()
        {
            using (Fresh())
            using (MainForm form = Open())
            {
                Assert.True(TestsFind<SignInPanel>(form).Visible);
                Assert.False(Field<Panel>(form, "panelSidebar").Visible);
                Assert.False(Field<Panel>(form, "panelContent").Visible);
            }
        }

        [Fact]
        public async Task SignedInServicesAreAddedShownKeptAndLimitedOnTheFreeLicence()
        {
            using (Fresh())
            {
                await AccountTests.SignInThroughBrowser();
                using (MainForm form = Open())
                {
                    Assert.False(TestsFind<SignInPanel>(form)?.Visible ?? false);
                    AddService(form, true);
                    ServiceButton button = Field<FlowLayoutPanel>(form, "flowServices").Controls.OfType<ServiceButton>().Single();
                    Assert.True(button.Selected);
                    WebView2 page = Field<Panel>(form, "panelContent").Controls.OfType<WebView2>().Single(v => v.Visible);
                    Assert.Equal("https://web.whatsapp.com/", page.CoreWebView2.Source);
                    Assert.EndsWith(button.Service.Name, form.Text);

                    AddService(form, true);
                    Assert.Equal(2, Field<FlowLayoutPanel>(form, "flowServices").Controls.OfType<ServiceButton>().Count());
                    AddService(form, false);   // a third service is refused on the free licence
                    Assert.Equal(2, ServiceStore.Load().Count);
                }
                using (MainForm again = Open())
                    Assert.Equal(2, Field<FlowLayoutPanel>(again, "flowServices").Controls.OfType<ServiceButton>().Count());
            }
        }

        [Fact]
        public async Task AnExternalWhatsAppCommandOpensTheChatInTheWhatsAppService()
        {
            using (Fresh())
            {
                await AccountTests.SignInThroughBrowser();
                ServiceStore.Save(new System.Collections.Generic.List<ServiceItem>
                {
                    new ServiceItem { Id = "tg", Name = "Telegram", Url = "https://web.telegram.org/", Order = 0 },
                    new ServiceItem { Id = "wa", Name = "WhatsApp", Url = "https://web.whatsapp.com/", Order = 1 }
                });
                using (MainForm form = Open())
                {
                    form.HandleExternalCommand(new[] { "--whatsapp", "+212 600-000-000", "--text", "Hello" });
                    for (int i = 0; i < 50 && !Field<System.Collections.Generic.Dictionary<string, WebView2>>(form, "_views")["wa"].Visible; i++) Pump();
                    WebView2 wa = Field<System.Collections.Generic.Dictionary<string, WebView2>>(form, "_views")["wa"];
                    for (int i = 0; i < 50 && !wa.CoreWebView2.Source.Contains("send"); i++) Pump();
                    Assert.True(wa.Visible);
                    Assert.Equal("https://web.whatsapp.com/send?phone=212600000000&text=Hello", wa.CoreWebView2.Source);
                }
            }
        }

        private static T TestsFind<T>(Control root) where T : Control
        {
            return ThemeTests.AllControls(root).OfType<T>().FirstOrDefault();
        }
    }
}
