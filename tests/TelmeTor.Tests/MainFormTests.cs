using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using TelmeTor.Controls;
using TelmeTor.Forms;
using TelmeTor.Models;
using TelmeTor.Services;
using TelmeTor.StandIns;
using Xunit;
using Timer = System.Windows.Forms.Timer;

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
            s.Language = L.Code;   // the language the program started in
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

        /// <summary>Runs the action on the first dialog of type T that opens, from inside its modal loop.</summary>
        private static Timer OnDialog<T>(Action<T> act) where T : Form
        {
            return OnDialog<T>(f => true, act);
        }

        private static Timer OnDialog<T>(Func<T, bool> match, Action<T> act) where T : Form
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                T dlg = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && match(f));
                if (dlg == null) return;
                timer.Stop();
                act(dlg);
            };
            timer.Start();
            return timer;
        }

        private static T Field<T>(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        private static object Call(object owner, string name, params object[] args)
        {
            return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }

        /// <summary>Opens a dialog with open(); act runs inside its modal loop, then the dialog is closed. Failures in act come back here.</summary>
        private static void WithDialog<T>(Action open, Action<T> act) where T : Form
        {
            Exception failed = null;
            bool seen = false;
            using (OnDialog<T>(d =>
            {
                seen = true;
                try { act(d); } catch (Exception ex) { failed = ex; }
                if (!d.IsDisposed && d.Visible) d.Close();
            }))
                open();
            Pump();
            if (failed != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failed).Throw();
            Assert.True(seen, typeof(T).Name + " did not open");
        }

        private static void InSettings(MainForm form, Action<SettingsForm> act)
        {
            WithDialog(() => Field<Button>(form, "btnSettings").PerformClick(), act);
        }

        /// <summary>Presses Apply in Settings and accepts the review of the changes.</summary>
        private static void ApplyReviewed(SettingsForm settings)
        {
            WithDialog<ApplyReviewForm>(() => Field<Button>(settings, "_btnApply").PerformClick(), r => r.AcceptButton.PerformClick());
        }

        /// <summary>The texts of the upgrade prompt that open() shows; the name of any other window it opens instead.</summary>
        private static string UpgradePrompt(Action open)
        {
            string shown = null;
            var before = Application.OpenForms.Cast<Form>().ToList();
            using (OnDialog<Form>(f => !before.Contains(f), d =>
            {
                shown = d is UpgradeForm ? string.Join("|", ThemeTests.AllControls(d).Select(c => c.Text)) : d.GetType().Name;
                d.Close();
            }))
                open();
            Pump();
            return shown;
        }

        /// <summary>Keeps closing the message boxes that open (Mono's own form) and keeps their texts.</summary>
        private static Timer MessageBoxes(System.Collections.Generic.List<string> texts)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.OfType<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm").ToList())
                {
                    texts.Add(Field<string>(box, "msgbox_text"));
                    box.Close();
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>Answers the next file dialog (Mono's own form) with this path, as a user types it and presses its button.</summary>
        private static Timer FileDialogAnswers(string path)
        {
            Func<Form, Button> save = f => Field<Button>(Field<FileDialog>(f, "owner"), "openSaveButton");
            return OnDialog<Form>(f => f.GetType().Name == "DialogForm" && save(f).CanSelect, f =>
            {
                Field<ComboBox>(Field<FileDialog>(f, "owner"), "fileNameComboBox").Text = path;
                save(f).PerformClick();
            });
        }

        /// <summary>Clicks a page's button in the list of Settings' pages, and gives the page.</summary>
        private static Panel Page(SettingsForm s, string name)
        {
            int i = Field<System.Collections.Generic.List<string>>(s, "_sectionNames").IndexOf(name);
            Field<System.Collections.Generic.List<Button>>(s, "_navButtons")[i].PerformClick();
            return Field<System.Collections.Generic.List<Panel>>(s, "_sections")[i];
        }

        /// <summary>The service menu of a sidebar button, as a right click opens it.</summary>
        private static ContextMenuStrip RightClick(MainForm form, ServiceButton button)
        {
            MouseClick(button, MouseButtons.Right);
            return Field<System.Collections.Generic.HashSet<ContextMenuStrip>>(form, "_openMenus").Single();
        }

        private static void MouseClick(Control c, MouseButtons which)
        {
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { new MouseEventArgs(which, 1, 5, 5, 0) });
            Pump();
        }

        private static ToolStripMenuItem Item(ToolStripItemCollection items, string text)
        {
            foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>())
            {
                if (item.Text == text) return item;
                ToolStripMenuItem inner = Item(item.DropDownItems, text);
                if (inner != null) return inner;
            }
            return null;
        }

        private static ServiceButton Button(MainForm form, string id)
        {
            return Field<System.Collections.Generic.Dictionary<string, ServiceButton>>(form, "_buttons")[id];
        }

        private static void SaveServices(params string[] names)
        {
            ServiceStore.Save(names.Select((n, i) => new ServiceItem { Id = n.ToLowerInvariant(), Name = n, Url = "https://" + n.ToLowerInvariant() + ".example.org/", Order = i }).ToList());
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
                {
                    Assert.Equal(2, Field<FlowLayoutPanel>(again, "flowServices").Controls.OfType<ServiceButton>().Count());
                    Assert.Contains(Field<Panel>(again, "panelContent").Controls.OfType<WebView2>(), v => v.Visible);   // the first one is shown
                    again.Height = 200;   // too low for the bottom buttons: they fold into one
                    Pump();
                    Assert.True(Field<Button>(again, "_btnMore").Visible);
                }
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

        [Fact]
        public async Task ASettingAppliedThroughTheReviewReachesTheWindowAndTheFile()
        {
            using (Fresh())
            {
                await AccountTests.SignInThroughBrowser();
                using (MainForm form = Open())
                {
                    Assert.Equal(DockStyle.Left, Field<Panel>(form, "panelSidebar").Dock);
                    var shown = new System.Collections.Generic.List<string>();
                    InSettings(form, s =>
                    {
                        Field<ComboBox>(s, "cmbSidebar").SelectedIndex = 1;   // right
                        Page(s, "الإشعارات");
                        TimeUpDown from = Field<TimeUpDown>(s, "dtpDndStart");
                        foreach (string typed in new[] { "7", "seven" })   // typed, then the field is left
                        {
                            from.Text = typed;
                            typeof(TimeUpDown).GetMethod("OnValidating", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(from, new object[] { new System.ComponentModel.CancelEventArgs() });
                            shown.Add(from.Text);
                        }
                        ApplyReviewed(s);
                    });
                    Assert.Equal(DockStyle.Right, Field<Panel>(form, "panelSidebar").Dock);
                    Assert.Equal("Right", SettingsStore.Load().SidebarPosition);
                    Assert.Equal(new[] { "07:00", "07:00" }, shown);   // an hour alone is read; text that can't be read keeps the time
                    Assert.Equal(7 * 60, SettingsStore.Load().DndStartMinutes);
                }
            }
        }

        [Fact]
        public async Task SectionsAreRefusedOnTheFreeLicenceFromSettingsAndFromTheServiceMenu()
        {
            using (Fresh())
            {
                await AccountTests.SignInThroughBrowser();
                SaveServices("Mail");
                string refused = L.T("الأقسام غير متوفرة في الرخصة المجانية.");
                using (MainForm form = Open())
                {
                    InSettings(form, s =>
                    {
                        Button add = ThemeTests.AllControls(Page(s, "الأقسام")).OfType<Button>().First(b => b.Text == L.T("إضافة"));
                        Assert.Contains(refused, UpgradePrompt(add.PerformClick));
                        Assert.Empty(Field<ListBox>(s, "lstWorkspaces").Items);
                    });

                    ContextMenuStrip menu = RightClick(form, Button(form, "mail"));
                    ToolStripMenuItem newSection = Item(menu.Items, L.T("قسم جديد") + "...");
                    Assert.Contains(refused, UpgradePrompt(newSection.PerformClick));
                    menu.Close();
                    Assert.Empty(SettingsStore.Load().Workspaces);
                    Assert.Null(ServiceStore.Load().Single().WorkspaceId);
                }
            }
        }

        [Fact]
        public async Task SavedRepliesStopAtThreeOnTheFreeLicenceAndEachPageGetsItsOwn()
        {
            using (Fresh())
            {
                await AccountTests.SignInThroughBrowser();
                SaveServices("Mail", "Chat");
                QuickReplyStore.Save(new System.Collections.Generic.List<QuickReply>
                {
                    new QuickReply { Id = "r1", Title = "Hello", Shortcut = "hi", Text = "Hello there", Order = 0 },
                    new QuickReply { Id = "r2", Title = "Address", Text = "1 Main Street", Order = 1, ServiceIds = new System.Collections.Generic.List<string> { "chat" } },
                    new QuickReply { Id = "r3", Title = "Pay", Text = "Cash or card", Order = 2, ServiceIds = new System.Collections.Generic.List<string> { "mail" } }
                });
                using (MainForm form = Open())
                {
                    Assert.Contains(L.T("الرخصة المجانية تسمح بـ 3 نصوص محفوظة فقط."), UpgradePrompt(Field<Button>(form, "btnQuickReply").PerformClick));
                    Assert.Equal(3, QuickReplyStore.Load().Count);
                    Button manage = Field<Button>(form, "_qrBarManage");
                    Assert.Same(form, manage.FindForm());   // on the bar above the page, where it opens them
                    WithDialog<SettingsForm>(manage.PerformClick,
                        s => Assert.Equal("النصوص المحفوظة", Field<System.Collections.Generic.List<string>>(s, "_sectionNames")[Field<int>(s, "_currentSection")]));

                    string json = (string)Call(form, "QuickRepliesJsonFor", "mail");
                    Assert.Contains("\"asphubQR\":[{\"s\":\"hi\",\"t\":\"Hello\",\"x\":\"Hello there\"},{\"s\":\"\",\"t\":\"Pay\",\"x\":\"Cash or card\"}]", json);
                    Assert.DoesNotContain("Main Street", json);
                }
            }
        }

        [Fact]
        public async Task TheLockCantBeTurnedOnOnTheFreeLicence()
        {
            using (Fresh())
            {
                await AccountTests.SignInThroughBrowser();
                SaveServices("Mail");
                AppSettings s = SettingsStore.Load();
                PasswordHelper.CreateHash("secret", out string hash, out string salt);
                s.LockEnabled = true; s.PasswordHash = hash; s.PasswordSalt = salt;
                s.LockOnStartup = true; s.LockedAtExit = true;
                SettingsStore.Save(s);
                using (MainForm form = Open())
                {
                    Assert.False(Field<bool>(form, "_locked"));
                    Message msg = Message.Create(form.Handle, 0x100, (IntPtr)(int)Keys.L, IntPtr.Zero);
                    object[] args = { msg, Keys.Control | Keys.L };
                    Call(form, "ProcessCmdKey", args);
                    Assert.False(Field<bool>(form, "_locked"));
                    Assert.True(Field<Panel>(form, "panelSidebar").Visible);
                    InSettings(form, f => { Page(f, "الأمان"); Assert.False(Field<CheckBox>(f, "chkLock").Enabled); });
                }
            }
        }

        [Fact]
        public async Task TheBellTurnsDoNotDisturbOnForAnHourAndOff()
        {
            using (Fresh())
            {
                await AccountTests.SignInThroughBrowser();
                using (MainForm form = Open())
                {
                    Button bell = Field<Button>(form, "btnFocus");
                    var glyphs = Field<System.Collections.Generic.Dictionary<Button, string>>(form, "_ownGlyphs");   // the bell's drawn glyph
                    Func<ContextMenuStrip> openMenu = () =>
                    {
                        bell.PerformClick();
                        return Field<System.Collections.Generic.HashSet<ContextMenuStrip>>(form, "_openMenus").Single();
                    };
                    ContextMenuStrip menu = openMenu();
                    Item(menu.Items, L.T("إيقاف الإشعارات ساعة")).PerformClick();
                    menu.Close();
                    Pump();
                    long until = SettingsStore.Load().DndUntilTicks;
                    Assert.InRange(new DateTime(until), DateTime.Now.AddMinutes(59), DateTime.Now.AddMinutes(61));
                    Assert.Equal("\U0001F515", glyphs[bell]);

                    menu = openMenu();
                    Item(menu.Items, L.T("إلغاء عدم الإزعاج")).PerformClick();
                    menu.Close();
                    Assert.Equal(0, SettingsStore.Load().DndUntilTicks);
                    Assert.Equal("\U0001F514", glyphs[bell]);
                }
            }
        }

        [Fact]
        public async Task AServicePausedByHandIsWokenByAClick()
        {
            using (Fresh())
            {
                await AccountTests.SignInThroughBrowser();
                SaveServices("Mail", "Chat");
                using (MainForm form = Open())
                {
                    var views = Field<System.Collections.Generic.Dictionary<string, WebView2>>(form, "_views");
                    MouseClick(Button(form, "chat"), MouseButtons.Left);
                    MouseClick(Button(form, "mail"), MouseButtons.Left);
                    Assert.True(views.ContainsKey("chat"));

                    ContextMenuStrip menu = RightClick(form, Button(form, "chat"));
                    Item(menu.Items, L.T("إيقاف مؤقت الآن")).PerformClick();
                    menu.Close();
                    Assert.True(Button(form, "chat").Hibernated);
                    Assert.False(views.ContainsKey("chat"));

                    MouseClick(Button(form, "chat"), MouseButtons.Left);
                    Assert.Empty(Field<System.Collections.Generic.HashSet<string>>(form, "_hibernated"));
                    Assert.False(Button(form, "chat").Hibernated);
                    Assert.True(views["chat"].Visible);
                }
            }
        }

        [Fact]
        public async Task ServicesAreExportedChangedAndImportedBackAndAFileWithoutServicesIsRefused()
        {
            using (Fresh())
            {
                await AccountTests.SignInThroughBrowser();
                SaveServices("Mail", "Chat");
                string file = Path.Combine(TestData.NewFolder(), "services.asphub.json");
                string empty = Path.Combine(TestData.NewFolder(), "empty.json");
                File.WriteAllText(empty, "{}");
                var messages = new System.Collections.Generic.List<string>();
                var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ServicesExport));
                using (MainForm form = Open())
                using (MessageBoxes(messages))
                    InSettings(form, s =>
                    {
                        Page(s, "الخدمات");
                        using (FileDialogAnswers(file)) Call(s, "ExportServices");
                        ServicesExport export;
                        using (FileStream fs = File.OpenRead(file)) export = (ServicesExport)serializer.ReadObject(fs);
                        Assert.Equal(new[] { "Mail", "Chat" }, export.Services.Select(x => x.Name));
                        export.Services[1].Name = "Team chat";
                        using (FileStream fs = File.Create(file)) serializer.WriteObject(fs, export);

                        using (FileDialogAnswers(file)) Call(s, "ImportServices");
                        using (FileDialogAnswers(empty)) Call(s, "ImportServices");
                        ApplyReviewed(s);
                    });
                Assert.Equal(L.T("الملف لا يحتوي على خدمات."), messages.Last());
                Assert.Equal(new[] { "Mail", "Team chat" }, ServiceStore.Load().Select(x => x.Name));
            }
        }

        [Fact]
        public async Task TheUpdateCheckFindsNothingOnTheServerAndStagesAHigherVersionFromTheSharedFolder()
        {
            using (Fresh())
            {
                await AccountTests.SignInThroughBrowser();
                using (MainForm form = Open())
                {
                    Func<string> check = () =>
                    {
                        // The check's continuations come back through the message loop, as on the program's UI thread.
                        SynchronizationContext before = SynchronizationContext.Current;
                        SynchronizationContext.SetSynchronizationContext(new FormContext(form));
                        try
                        {
                            var task = (Task<string>)Call(form, "CheckForUpdateForSettingsAsync");
                            for (int i = 0; i < 100 && !task.IsCompleted; i++) Pump();
                            Assert.True(task.IsCompleted);
                            return task.Result;
                        }
                        finally { SynchronizationContext.SetSynchronizationContext(before); }
                    };
                    Assert.Equal(L.F("لا يوجد تحديث. الإصدار الحالي: {0}", WebUpdate.VersionText(UpdateManager.CurrentVersion)), check());

                    string shared = TestData.NewFolder();
                    string exe = Path.Combine(shared, "TelmeTor.exe");
                    File.WriteAllBytes(exe, WithFileVersion(File.ReadAllBytes(typeof(MainForm).Assembly.Location), 9));
                    File.SetLastWriteTime(exe, DateTime.Now.AddHours(-1));
                    Field<AppSettings>(form, "_settings").SharedFolder = shared;
                    try
                    {
                        Assert.Equal(L.F("التحديث {0} جاهز للتثبيت", "9.0"), check());
                        Assert.Equal(new Version(9, 0, 0, 0), UpdateManager.GetStagedVersion());
                        Assert.True(Field<Panel>(form, "_updateBanner").Visible);
                        Assert.Equal(L.F("التحديث {0} جاهز للتثبيت", "9.0"), Field<Label>(form, "_updateLabel").Text);
                    }
                    finally { UpdateManager.ClearStaging(); }
                }
            }
        }

        /// <summary>Posts continuations through the form's message loop, as the program's UI thread does.</summary>
        private sealed class FormContext : SynchronizationContext
        {
            private readonly Control _form;
            public FormContext(Control form) { _form = form; }
            public override void Post(SendOrPostCallback d, object state) { _form.BeginInvoke(d, state); }
        }

        /// <summary>The program with the major part of its file version (VS_FIXEDFILEINFO) set, as a newer release has.</summary>
        private static byte[] WithFileVersion(byte[] exe, int major)
        {
            for (int i = 0; i + 16 <= exe.Length; i++)
                if (BitConverter.ToUInt32(exe, i) == 0xFEEF04BD)
                {
                    BitConverter.GetBytes((uint)major << 16).CopyTo(exe, i + 8);   // dwFileVersionMS
                    BitConverter.GetBytes(0u).CopyTo(exe, i + 12);                 // dwFileVersionLS
                    return exe;
                }
            throw new InvalidOperationException("no version resource");
        }

        [Fact]
        public void TheIconPickerOffersThePagesWebIconAndNotAFileOnThisComputer()
        {
            string disk = Path.Combine(TestData.NewFolder(), "disk.png");
            using (var red = new System.Drawing.Bitmap(16, 16)) red.Save(disk, System.Drawing.Imaging.ImageFormat.Png);
            byte[] icon;
            using (var blue = new System.Drawing.Bitmap(32, 32))
            using (var ms = new MemoryStream()) { blue.Save(ms, System.Drawing.Imaging.ImageFormat.Png); icon = ms.ToArray(); }
            string page = "http://127.0.0.1:" + AccountTests.FreePort() + "/";
            var site = new System.Net.HttpListener();
            site.Prefixes.Add(page);
            site.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        System.Net.HttpListenerContext c = site.GetContext();
                        byte[] body = c.Request.Url.AbsolutePath == "/icon.png" ? icon : c.Request.Url.AbsolutePath == "/"
                            ? System.Text.Encoding.UTF8.GetBytes("<html><head><link rel=\"icon\" href=\"" + new Uri(disk) + "\"><link rel=\"icon\" href=\"/icon.png\"></head></html>") : null;
                        c.Response.StatusCode = body == null ? 404 : 200;
                        if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                }
                catch (System.Net.HttpListenerException) { }
            }) { IsBackground = true }.Start();
            SynchronizationContext before = SynchronizationContext.Current;
            try
            {
                using (var picker = new IconPickerForm(new ServiceItem { Id = "site", Name = "Site", Url = page }, null))
                {
                    // The downloads' continuations come back through the dialog's message loop, as on the program's UI thread.
                    SynchronizationContext.SetSynchronizationContext(new FormContext(picker));
                    WithDialog<IconPickerForm>(() => picker.ShowDialog(), d =>
                    {
                        for (int i = 0; i < 500 && Field<Label>(d, "_status").Text == L.T("جارٍ جلب أيقونات الموقع…"); i++) Pump();
                        Assert.Single(Field<System.Collections.IList>(d, "_items"));
                    });
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(before);
                site.Close();
            }
        }

        [Fact]
        public void HelpComesFromTheLanguageFileInEnglishAndFromTheProgramInArabic()
        {
            using (var host = new Form())
            {
                var help = new HelpIconButton("الأمان");
                host.Controls.Add(help);
                host.Show();
                Func<string> popupText = () =>
                {
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(help, new object[] { EventArgs.Empty });
                    Pump();
                    Form popup = Application.OpenForms.OfType<HelpPopup>().Single();
                    string text = string.Join("|", ThemeTests.AllControls(popup).Select(c => c.Text));
                    popup.Close();
                    return text;
                };
                try
                {
                    L.Init("en");
                    Assert.Contains("Program lock|", popupText());
                    L.Init("ar");
                    Assert.Contains("قفل البرنامج|", popupText());
                }
                finally { L.Init("ar"); }
            }
        }

        private static T TestsFind<T>(Control root) where T : Control
        {
            return ThemeTests.AllControls(root).OfType<T>().FirstOrDefault();
        }
    }
}
