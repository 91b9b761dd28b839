/*
 * Builds the settings form's section panels (general, WhatsApp, appearance, notifications and
 * services), each as a panel of controls seeded from `_settings`. The controls are stored in form
 * fields, so other parts of the form can read them back later. Sharing markers tie controls to
 * keys such as "waAutoRefresh", and the same strings are checked against `_syncState`.
 * `_teamOnInForm`, `_teamMode` and `_teamLicense` decide which team-related controls and columns
 * appear. The services builder composes a root panel from the list table, side buttons, tab strips
 * and a pause page, then fills the list through `RefreshServiceList` once every part exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    public partial class SettingsForm : Form
    {
        private Panel BuildGeneral()
        {
            var p = NewSection();
            AddHeader(p, "عام");
            AddSharedLegend(p, null, null);

            // FindIndex returns -1 when the normalized stored language matches no entry in L.All.
            // Math.Max then turns that into 0, so an unknown code preselects the first language
            // instead of leaving the combo empty.
            int langIdx = Array.FindIndex(L.All, x => x.Code == L.Normalize(_settings.Language));
            // When L.Code is "en" the label is plain English; otherwise the L.T text gets "
            // (Language)" appended, so the field stays recognisable in either language.
            cmbLanguage = AddCombo(p, L.Code == "en" ? "Language:" : L.T("اللغة") + " (Language):",
                L.All.Select(x => x.NativeName).ToArray(), Math.Max(0, langIdx));
            MarkSharedLabelOf(cmbLanguage, "language");
            AddNote(p, L.T("تغيير اللغة يُطبَّق بعد إعادة تشغيل TelmeTor، وعلى كل أجهزة الفريق."));

            // Each checkbox starts from its stored boolean, and the three are marked shared with
            // keys matching the `_syncState` names.
            chkStartWithWindows = AddCheck(p, L.T("تشغيل TelmeTor مع Windows"), _settings.StartWithWindows);
            chkStartMinimized = AddCheck(p, L.T("التشغيل مصغّراً (عند التشغيل مع Windows)"), _settings.StartMinimized);
            chkMinimizeToTray = AddCheck(p, L.T("عند الإغلاق: البقاء في شريط المهام (Tray) بدلاً من الخروج"), _settings.MinimizeToTray);
            MarkShared(chkStartWithWindows, "startWithWindows");
            MarkShared(chkStartMinimized, "startMinimized");
            MarkShared(chkMinimizeToTray, "minimizeToTray");
            AddNote(p, L.T("عند البقاء في Tray تستمر الخدمات بالعمل وتصل الإشعارات. للخروج نهائياً: الزر اليمين على أيقونة Tray ← خروج."));

            return p;
        }

        private Panel BuildWhatsApp()
        {
            var p = NewSection();
            AddHeader(p, "واتساب");
            AddSharedLegend(p, null, null);

            AddHeader(p, "التحديث التلقائي لواتساب");
            chkWaAutoRefresh = AddCheck(p, L.T("تحديث واتساب تلقائياً عند ظهور تنبيه الإصدار الجديد"),
                _settings.WaAutoRefreshTeam ?? true);
            MarkShared(chkWaAutoRefresh, "waAutoRefresh");
            AddNote(p, L.T("بعد 5 دقائق بدون استخدام، ولا يُحدَّث إن كان في مربع الكتابة نص."));

            // The local override is stored as a string. "On" maps to item 1 and "Off" to item 2;
            // anything else, including null (which falls back to "Team"), maps to item 0, "follow
            // team setting".
            string localAuto = _settings.WaAutoRefreshLocal ?? "Team";
            cmbWaAutoRefreshLocal = AddCombo(p, L.T("على هذا الجهاز:"),
                new[] { L.T("حسب إعداد الفريق"), L.T("مفعّل دائماً على هذا الجهاز"), L.T("معطّل دائماً على هذا الجهاز") },
                localAuto == "On" ? 1 : localAuto == "Off" ? 2 : 0);
            // The per-device override is shown only when the form is in team-on state and
            // "waAutoRefresh" is one of the synced items; otherwise the combo is hidden.
            if (!(_teamOnInForm && _syncState.Contains("waAutoRefresh")))
            {
                cmbWaAutoRefreshLocal.Visible = false;
                // The sibling added just before the combo, its caption, is hidden along with it;
                // the lblIdx > 0 check keeps the code from indexing before the first child.
                var lblIdx = p.Controls.GetChildIndex(cmbWaAutoRefreshLocal);
                if (lblIdx > 0) p.Controls[lblIdx - 1].Visible = false;
            }

            AddHeader(p, "واجهة واتساب");
            chkWaHideBanner = AddCheck(p, L.T("إخفاء رسالة «Get WhatsApp for Windows»"),
                _settings.WaHideDesktopBanner ?? true);
            MarkShared(chkWaHideBanner, "waHideBanner");
            AddNote(p, L.T("رسالة يعرضها واتساب ويب تقترح تحميل تطبيق واتساب لـ Windows. عند إيقاف الخيار تظهر من جديد."));

            AddHeader(p, "إضافة المتصفح");
            AddNote(p, L.T("تفتح روابط واتساب في المواقع (wa.me و api.whatsapp.com) مباشرة في TelmeTor، بدل صفحة واتساب في المتصفح."));

            // Without a detected supported browser, only a note is shown: no store buttons, status
            // label, Opera or Firefox notes, or manual-install link.
            var browsers = BrowserExtension.DetectBrowsers();
            if (browsers.Count == 0)
            {
                AddNote(p, L.T("لم يُعثر على متصفح مدعوم (Chrome، Edge، Brave، Vivaldi، Opera)."));
            }
            else
            {
                var btns = new FlowLayoutPanel
                {
                    AutoSize = true,
                    WrapContents = true,
                    Margin = new Padding(0, 4, 0, 6)
                };
                // الافتراضي أولاً، وباقي الزر على نفس السطر وليس في سطر جديد.
                string defaultBrowser = BrowserExtension.DefaultBrowserName();
                // OrderBy is stable, so the default browser moves to the front and the rest keep
                // their detected order. For example, [Edge, Chrome, Brave] with default Chrome
                // becomes [Chrome, Edge, Brave]; if no detected browser matches the default name,
                // the order is unchanged.
                browsers = browsers.OrderBy(x => x.Name == defaultBrowser ? 0 : 1).ToList();
                foreach (var browser in browsers)
                {
                    Button b = new Button
                    {
                        Text = L.F("إضافة إلى {0}", browser.Name) +
                               (browser.Name == defaultBrowser ? "  " + L.T("(الافتراضي)") : ""),
                        AutoSize = true,
                        MinimumSize = new Size(140, 32),
                        Margin = new Padding(0, 0, 8, 6)
                    };
                    // Since C# 5 each foreach iteration has its own `browser` variable, so every
                    // button's lambda opens the store for its own browser.
                    b.Click += (s, e) => OpenBrowserExtensionStore(browser);
                    btns.Controls.Add(b);
                }
                p.Controls.Add(btns);
                // نتيجة الفتح تظهر هنا.
                _extStatus = new Label
                {
                    AutoSize = true,
                    Margin = new Padding(0, 0, 0, 6),
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    Visible = false
                };
                // The status label is kept in the `_extStatus` field and added hidden, sitting
                // between the buttons and the store note.
                p.Controls.Add(_extStatus);
                AddNote(p, L.T("تُفتح صفحة الإضافة في المتجر داخل المتصفح: اضغط «إضافة» أو «Get». مرة واحدة لكل متصفح."));
                // Opera ما بيسمح بتثبيت إضافة من المتاجر الخارجية بدون مفتاح Opera،
                // فلازم ثبّت ملحق «Install Chrome Extensions» أولاً ثم نفس الإضافة.
                if (browsers.Any(x => x.Name == "Opera"))
                    AddNote(p, L.T("في Opera: ثبّت أولاً «Install Chrome Extensions» عندما يطلبه المتصفح، ثم أضف الإضافة."));

                // The Firefox note lives inside the else branch, so it appears only when at least
                // one supported browser was also found.
                if (BrowserExtension.IsFirefoxInstalled())
                    AddNote(p, L.T("Firefox غير مدعوم حالياً."));

                // تثبيت يدوي كرابط؛ لما تضغط بتظهر القائمة فوره بدون أي إعدادات.
                var manualLink = new LinkLabel
                {
                    Text = L.T("تثبيت يدوي (بدون متجر)…"),
                    AutoSize = true,
                    Margin = new Padding(0, 0, 0, 6)
                };
                // The menu's RightToLeft follows L.RightToLeft, and it gets one item per detected
                // browser, in the same default-first order as the buttons.
                var manualMenu = new ContextMenuStrip { RightToLeft = L.RightToLeft };
                foreach (var browser in browsers)
                {
                    var b = browser;
                    // Each item's handler installs the extension for the browser captured in `b`
                    // for that item.
                    manualMenu.Items.Add(b.Name, null, (s2, e2) => InstallBrowserExtension(b));
                }
                manualLink.LinkClicked += (s2, e2) =>
                {
                    // The current theme is applied on every click, so the menu matches whatever
                    // theme is active when it opens. It is then shown just under the link.
                    ThemeManager.ApplyToMenu(manualMenu, ThemeManager.Current);
                    manualMenu.Show(manualLink, new Point(0, manualLink.Height));
                };
                // A ContextMenuStrip is not a child control, so disposing the panel would not
                // reach it; tying its disposal to the link's Disposed event releases it together
                // with the link.
                manualLink.Disposed += (s2, e2) => manualMenu.Dispose();
                p.Controls.Add(manualLink);
            }

            var btnWa = new Button
            {
                Text = L.T("اختيار TelmeTor لروابط whatsapp: في Windows"),
                AutoSize = true,
                MinimumSize = new Size(140, 32),
                Margin = new Padding(0, 4, 0, 6)
            };
            // This button is added whether or not browsers were detected, because it concerns the
            // Windows protocol handler, not the extension.
            btnWa.Click += (s, e) => UrlProtocol.OpenDefaultAppsSettings();
            p.Controls.Add(btnWa);

            // TelmeTor مختار لروابط whatsapp: ولا لأ.
            var handlerLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            // The check is wrapped in a delegate so the label can be recomputed whenever needed;
            // the text gets a ✓ or ✗ prefix and the colour changes with the result.
            Action updateHandler = () =>
            {
                bool ours = UrlProtocol.IsWhatsAppHandler();
                handlerLabel.Text = ours
                    ? "✓  " + L.T("TelmeTor هو المختار لروابط whatsapp:")
                    : "✗  " + L.T("لم يُختر TelmeTor بعد لروابط whatsapp:");
                handlerLabel.ForeColor = ours ? Color.FromArgb(34, 160, 90) : Color.FromArgb(217, 119, 6);
            };
            // It runs once now to set the initial text, then again on every form Activated event,
            // so coming back from the Windows default-apps window updates the label.
            updateHandler();
            Activated += (s, e) => updateHandler();
            p.Controls.Add(handlerLabel);
            // A tick count of 0 means no link has arrived yet. Otherwise the ticks become a
            // DateTime and are shown with the "g" short date and time pattern of the current
            // culture.
            long lastTicks = _settings.LastBrowserLinkTicks;
            AddNote(p, lastTicks > 0
                ? L.F("آخر رابط واتساب وصل من المتصفح: {0}", new DateTime(lastTicks).ToString("g"))
                : L.T("لم يصل أي رابط واتساب من المتصفح بعد."));

            AddHeader(p, "أرقام الهاتف");
            p.Controls.Add(new Label { Text = L.T("رمز الدولة الافتراضي (للأرقام التي تبدأ بـ 0):"),
                AutoSize = true, Margin = new Padding(0, 4, 0, 4) });
            // A null stored country code falls back to the literal default; RightToLeft.No keeps
            // digits left-to-right even in a right-to-left layout.
            txtCountryCode = new TextBox
            {
                Text = _settings.DefaultCountryCode ?? "963",
                Width = 100,
                Margin = new Padding(0, 0, 0, 12),
                RightToLeft = RightToLeft.No
            };
            p.Controls.Add(txtCountryCode);
            MarkSharedLabelOf(txtCountryCode, "countryCode");

            p.Controls.Add(new Label { Text = L.T("قواعد البادئات المحلية:"),
                AutoSize = true, Margin = new Padding(0, 4, 0, 4) });
            // Null rules show as an empty box. The note below gives the expected "prefix=code"
            // comma-separated format with worked numbers.
            txtPhoneRules = new TextBox
            {
                Text = _settings.PhonePrefixRules ?? "",
                Width = 220,
                Margin = new Padding(0, 0, 0, 4),
                RightToLeft = RightToLeft.No
            };
            p.Controls.Add(txtPhoneRules);
            MarkSharedLabelOf(txtPhoneRules, "prefixRules");
            AddNote(p, L.T("مثال: 09=963, 06=31 ← الرقم 0944123456 يصبح 963944123456، والرقم 0612345678 يصبح 31612345678."));

            return p;
        }

        private Panel BuildAppearance()
        {
            var p = NewSection();
            AddHeader(p, "المظهر");
            AddSharedLegend(p, null, null);

            // The theme combo's items come from ThemeManager.All; the index of the entry returned
            // by Get for the stored theme name preselects one.
            cmbTheme = AddCombo(p, L.T("الثيم:"), ThemeManager.All.Select(t => L.T(t.DisplayName)).ToArray(),
                Array.IndexOf(ThemeManager.All, ThemeManager.Get(_settings.Theme)));
            cmbSidebar = AddCombo(p, L.T("مكان الشريط الجانبي:"),
                new[] { L.T("يسار"), L.T("يمين") },
                string.Equals(_settings.SidebarPosition, "Right", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            cmbIconSize = AddCombo(p, L.T("حجم أيقونات الخدمات:"), IconSizeNames,
                Math.Max(0, Array.IndexOf(IconSizeKeys, _settings.IconSize ?? "Normal")));
            MarkSharedLabelOf(cmbTheme, "theme");
            MarkSharedLabelOf(cmbSidebar, "sidebar");
            MarkSharedLabelOf(cmbIconSize, "iconSize");

            return p;
        }

        private Panel BuildNotifications()
        {
            var p = NewSection();
            AddHeader(p, "الإشعارات");
            // The notifications and mute checkboxes are not marked shared, unlike the options in
            // the other sections.
            chkNotifications = AddCheck(p, L.T("السماح للخدمات بعرض الإشعارات"), _settings.NotificationsEnabled);
            AddNote(p, L.T("يُطبَّق عندما تطلب الخدمة إذن الإشعارات. الخدمة التي سُمح لها سابقاً تحتفظ بالإذن في جلستها."));
            chkMute = AddCheck(p, L.T("كتم أصوات كل الخدمات"), _settings.MuteSounds);

            AddHeader(p, "عدم الإزعاج");
            chkDndSchedule = AddCheck(p, L.T("تفعيل عدم الإزعاج تلقائياً كل يوم"), _settings.DndScheduleEnabled);
            p.Controls.Add(new Label { Text = L.T("من الساعة:"), AutoSize = true, Margin = new Padding(0, 4, 0, 4) });
            // Start and end come from settings as minutes since midnight and go straight into the
            // pickers' Minutes property.
            dtpDndStart = NewTimePicker(_settings.DndStartMinutes);
            p.Controls.Add(dtpDndStart);
            p.Controls.Add(new Label { Text = L.T("إلى الساعة:"), AutoSize = true, Margin = new Padding(0, 4, 0, 4) });
            dtpDndEnd = NewTimePicker(_settings.DndEndMinutes);
            p.Controls.Add(dtpDndEnd);
            AddNote(p, L.T("في وضع عدم الإزعاج تتوقف الإشعارات والأصوات. يمكن تفعيله يدوياً من زر الجرس في الشريط الجانبي."));
            return p;
        }

        /// <summary>منتقي وقت بالدقائق منذ منتصف الليل.</summary>
        private static TimeUpDown NewTimePicker(int minutes)
        {
            // The picker is fixed left-to-right, so the time reads the same in a right-to-left
            // form.
            return new TimeUpDown
            {
                Width = 120,
                Margin = new Padding(0, 0, 0, 10),
                RightToLeft = RightToLeft.No,
                Minutes = minutes
            };
        }

        private Panel BuildServices()
        {
            var root = new Panel();

            lstServices = new ListBox
            {
                Dock = DockStyle.Fill,
                IntegralHeight = false,
                Font = new Font("Segoe UI", 11F)
            };
            // A double-click opens the editor for the selected row.
            lstServices.DoubleClick += (s, e) => EditSelected();
            // كليك يمين يفتح قائمة إخفاء/إظهار بهذا الجهاز: لازم نختار الصف تحت الماوس أول
            // (الكليك اليمين ما بيغيّر التحديد بحدّ ذاته).
            lstServices.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right) return;
                // IndexFromPoint returns -1 over empty space below the last item; in that case the
                // selection is left as it was.
                int row = lstServices.IndexFromPoint(e.Location);
                if (row >= 0) lstServices.SelectedIndex = row;
            };
            lstServices.MouseUp += (s, e) =>
            {
                // The menu opens on MouseUp, after MouseDown has already moved the selection to
                // the clicked row.
                if (e.Button == MouseButtons.Right) ShowServiceRowMenu(e.Location);
            };

            // The first two delegates move the selection up by -1 or down by +1. The key/value
            // pairs add captioned extra buttons.
            var side = MakeSidePanel(() => MoveSelected(-1), () => MoveSelected(1),
                AddNew, EditSelected, DeleteSelected,
                new KeyValuePair<string, Action>(L.T("تصدير..."), ExportServices),
                new KeyValuePair<string, Action>(L.T("استيراد..."), ImportServices),
                new KeyValuePair<string, Action>(L.T("إخفاء أو إظهار على هذا الجهاز"), ToggleHiddenSelected));

            // With a team license, a sharing column is added. Both width sets add up to 1.0
            // (0.28+0.20+0.25+0.27 and 0.36+0.26+0.38).
            if (_teamLicense)
            {
                root.Controls.Add(MakeTable(lstServices, new[] {
                    L.T("اسم الخدمة"), L.T("نوع الخدمة"), L.T("القسم"), L.T("المشاركة")
                }, new[] { 0.28f, 0.20f, 0.25f, 0.27f }, ServiceCells, null, ServiceChips));
            }
            else
            {
                root.Controls.Add(MakeTable(lstServices, new[] {
                    L.T("اسم الخدمة"), L.T("نوع الخدمة"), L.T("القسم")
                }, new[] { 0.36f, 0.26f, 0.38f }, ServiceCells, null, ServiceChips));
            }
            // The table is the control most recently added to root, so the last child index
            // fetches it for later use.
            _svcTable = root.Controls[root.Controls.Count - 1];
            root.Controls.Add(side);
            _svcSide = side;

            // صفّان من التابّات فوق القائمة: الخدمات / الإيقاف المؤقت (وداخل الأخير
            // عام / لكل خدمة). عنوان قائمة العادي يضل لحاله تحت التابّات.
            _svcTabs = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 46,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 2, 0, 8)
            };
            _svcTabList = MakeServicesTabButton(L.T("الخدمات"), false);
            _svcTabPause = MakeServicesTabButton(L.T("الإيقاف المؤقت"), true);
            _svcTabs.Controls.Add(_svcTabList);
            _svcTabs.Controls.Add(_svcTabPause);
            root.Controls.Add(_svcTabs);

            var header2 = MakeHeader("الخدمات");
            AddListPill(header2, "services");
            // AutoSize is turned off so the header keeps a fixed 40-pixel height while docked to
            // the top.
            header2.AutoSize = false;
            header2.Dock = DockStyle.Top;
            header2.Height = 40;
            root.Controls.Add(header2);

            // تاب الإيقاف المؤقت (بديل القائمة):
            // تاب فرعي «الإعدادات العامة» (القيم الافتراضية) و«لكل خدمة» (الجدول).
            _svcPausePage = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Tag = PauseTabTag
            };
            _svcSubTabs = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            _svcSubGeneral = MakePauseSubTabButton(L.T("الإعدادات العامة"), false);
            _svcSubPer = MakePauseSubTabButton(L.T("لكل خدمة"), true);
            _svcSubTabs.Controls.Add(_svcSubGeneral);
            _svcSubTabs.Controls.Add(_svcSubPer);
            _svcPausePage.Controls.Add(_svcSubTabs);

            var card = new SettingsCard();  // القيم الافتراضية العامة
            AddHeader(card, "الإيقاف المؤقت للخدمات");
            // The global pause defaults go on one card: enable, idle minutes, periodic wake, wake
            // interval and wake duration.
            chkHibernate = AddCheck(card, L.T("إيقاف الخدمة غير المستخدمة مؤقتاً لتوفير الذاكرة"), _settings.HibernateEnabled);
            card.Controls.Add(new Label { Text = L.T("بعد (دقيقة):"), AutoSize = true, Margin = new Padding(0, 4, 0, 4) });
            // The object initializer sets Minimum and Maximum before Value. The stored value is
            // clamped first because a NumericUpDown throws when Value is outside its range; a
            // stored 1 becomes 5 and 600 becomes 480.
            numHibernateMinutes = new NumericUpDown
            {
                Minimum = 5, Maximum = 480, Width = 100,
                Value = Math.Max(5, Math.Min(480, _settings.HibernateMinutes)),
                Margin = new Padding(0, 0, 0, 8)
            };
            card.Controls.Add(numHibernateMinutes);
            chkHibernateWake = AddCheck(card, L.T("تشغيل الخدمات المتوقفة دورياً لتحديث الرسائل"), _settings.HibernateWakeEnabled);
            card.Controls.Add(new Label { Text = L.T("كل (دقيقة):"), AutoSize = true, Margin = new Padding(0, 4, 0, 4) });
            // The wake interval is clamped to 10..1440 minutes, so a stored 0 shows as 10.
            numWakeEvery = new NumericUpDown
            {
                Minimum = 10, Maximum = 1440, Width = 100,
                Value = Math.Max(10, Math.Min(1440, _settings.HibernateWakeEvery)),
                Margin = new Padding(0, 0, 0, 8)
            };
            card.Controls.Add(numWakeEvery);
            card.Controls.Add(new Label { Text = L.T("لمدة (دقيقة):"), AutoSize = true, Margin = new Padding(0, 4, 0, 4) });
            // The wake duration is clamped to 1..30 minutes, so a stored 45 shows as 30.
            numWakeFor = new NumericUpDown
            {
                Minimum = 1, Maximum = 30, Width = 100,
                Value = Math.Max(1, Math.Min(30, _settings.HibernateWakeFor)),
                Margin = new Padding(0, 0, 0, 8)
            };
            card.Controls.Add(numWakeFor);
            AddNote(card, L.T("الخدمة المتوقفة مؤقتاً لا تستقبل رسائل حتى تفتحها. هذه القيم افتراضية لكل الخدمات، ويمكن تغييرها لكل خدمة في تاب «لكل خدمة»."));
            _svcPausePage.Controls.Add(card);

            // تاب «لكل خدمة».
            _hibCard = card;
            _svcPauseWarn = new Label
            {
                Text = "⚠  " + L.T("الإيقاف المؤقت معطّل في «الإعدادات العامة»، فلن تتوقف أي خدمة."),
                AutoSize = true,
                UseMnemonic = false,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Padding = new Padding(12, 8, 12, 8),
                Margin = new Padding(0, 0, 0, 10)
            };
            // Toggling the global enable checkbox re-evaluates the warning for disabled pausing.
            chkHibernate.CheckedChanged += (s0, e0) => UpdatePauseWarn();
            _svcPauseCard = new SettingsCard();
            // The per-service rows from ServicePauseItems become children of their own card,
            // separate from the defaults card.
            _svcPauseCard.Controls.AddRange(ServicePauseItems().ToArray());
            _svcPausePage.Controls.Add(_svcPauseCard);
            // These handlers are attached only after the controls got their initial values and the
            // per-service rows exist. Initial assignments therefore trigger no sync, while any
            // later change to a default re-syncs every row.
            numHibernateMinutes.ValueChanged += (s0, e0) => SyncAllPauseRows();
            chkHibernateWake.CheckedChanged += (s0, e0) => SyncAllPauseRows();
            numWakeEvery.ValueChanged += (s0, e0) => SyncAllPauseRows();
            numWakeFor.ValueChanged += (s0, e0) => SyncAllPauseRows();

            root.Controls.Add(_svcPausePage);
            // Index 0 is the top of the z-order, which WinForms docks last, so this Fill page
            // takes only the space left after the Top strips are placed.
            root.Controls.SetChildIndex(_svcPausePage, 0);  // حتى ما يخفيه الـDock=Fill

            // The list is filled only now, after lstServices, the table and the pause cards all
            // exist.
            RefreshServiceList(-1);
            return root;
        }

        /// <summary>نص عمود المشاركة: الفريق / خاص بهذا الجهاز / مشترك مع الفريق.</summary>
        private string ScopeText(bool localOnly, string item)
        {
            // Checks run in order: team mode shows "team", a local-only item shows "this device",
            // an item outside the synced set (or team off) shows a dash, and otherwise "shared".
            // For example, personal mode with team on, a non-local service and "services" synced
            // gives "shared".
            if (_teamMode) return L.T("الفريق");
            if (localOnly) return L.T("خاص بهذا الجهاز");
            if (!_teamOnInForm || !_syncState.Contains(item))
                return "—";
            return L.T("مشترك مع الفريق");
        }

        /// <summary>خلايا صف الخدمة: الاسم، النوع، الأقسام، والمشاركة.</summary>
        private string[] ServiceCells(int i)
        {
            // An index outside `_services` yields an empty array instead of throwing.
            if (i < 0 || i >= _services.Count) return new string[0];
            var s = _services[i];
            // Workspace ids are mapped to names; ids with no matching workspace are dropped, and a
            // null Workspaces list counts as empty. Ids [a, b], where only a still exists, give
            // just a's name.
            var secs = s.AllWorkspaceIds()
                .Select(id => (_settings.Workspaces ?? new List<TelmeTor.Models.WorkspaceItem>()).FirstOrDefault(w => w.Id == id))
                .Where(w => w != null).Select(w => w.Name).ToList();
            string name = s.Name + (IsHiddenHere(s) ? "  " + L.T("(مخفية على هذا الجهاز)") : "");
            // Names are joined with the L.T separator; a service with no resolvable section gets
            // the "no section" text.
            return new[] { name, AddServiceForm.ServiceTypeName(s.Url),
                secs.Count > 0 ? string.Join(L.T("، "), secs) : L.T("بدون قسم"),
                ScopeText(s.LocalOnly, "services") };
        }

        /// <summary>
        /// The check is null-safe for both the service and the hidden-id list, so neither needs to
        /// exist beforehand.
        /// </summary>
        private bool IsHiddenHere(TelmeTor.Models.ServiceItem s)
            => s != null && _settings.HiddenServiceIds != null && _settings.HiddenServiceIds.Contains(s.Id);

        /// <summary>إخفاء الخدمة المحددة أو إظهارها على هذا الجهاز فقط.</summary>
        private void ToggleHiddenSelected()
        {
            // The hidden list is per device, so team mode refuses the toggle and points the user
            // to the device tab.
            if (_teamMode)
            {
                MessageBox.Show(this, L.T("الإخفاء من الجهاز خاص بهذا الجهاز. افتح تبويب «هذا الجهاز» لإخفاء خدمة أو إظهارها."),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, L.MsgOptions);
                return;
            }
            int i = lstServices.SelectedIndex;
            // With no selection (index -1) the toggle does nothing.
            if (i < 0 || i >= _services.Count) return;
            var s = _services[i];
            // The hidden list is created on first use, because IsHiddenHere treats a null list as
            // hiding nothing.
            if (_settings.HiddenServiceIds == null) _settings.HiddenServiceIds = new List<string>();
            // An id is added only when it is not already present, so toggling never creates
            // duplicates; toggling twice restores the original state.
            if (IsHiddenHere(s)) _settings.HiddenServiceIds.Remove(s.Id);
            else _settings.HiddenServiceIds.Add(s.Id);
            // The list is rebuilt with the toggled row's index so its text gains or loses the
            // hidden suffix.
            RefreshServiceList(i);
        }
    }
}
