/*
 * Builds the main window's sidebar layout and manages two timed background jobs: silencing
 * notifications and pausing unused services. A 30-second timer re-evaluates do-not-disturb (timed,
 * indefinite or scheduled), the settings lock and per-service rules. It then sets each live
 * WebView2's mute state and pushes a block flag into a page only when that page's value changes. A
 * 60-second timer disposes the views of services unused past their grace period. It also recreates
 * paused services for a short stay by backdating their last-use stamp, so the same check pauses
 * them again. The remaining methods are hooks the form calls at setup, selection, theme and
 * settings changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TelmeTor.Controls;
using TelmeTor.Forms;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The content panel is added before the sidebar, so docking places the Left sidebar first
        /// and the Fill panel takes the remaining width. The same rule applies to flowServices and
        /// panelSidebarBottom. The three bottom buttons are 56 px squares stacked at y = 6, 66 and
        /// 126, inside a 190 px strip.
        /// </summary>
        void InitializeComponent()
        {
            panelContent = new Panel();
            lblEmpty = new Label();
            panelSidebar = new Panel();
            flowServices = new FlowLayoutPanel();
            panelSidebarBottom = new Panel();
            btnAdd = new Button();
            btnTheme = new Button();
            btnSettings = new Button();
            panelContent.SuspendLayout();
            panelSidebar.SuspendLayout();
            panelSidebarBottom.SuspendLayout();
            SuspendLayout();
            // 
            // panelContent
            // 
            panelContent.BackColor = Color.White;
            panelContent.Controls.Add(lblEmpty);
            panelContent.Dock = DockStyle.Fill;
            panelContent.Name = "panelContent";
            panelContent.RightToLeft = RightToLeft.No;
            // 
            // lblEmpty
            // 
            lblEmpty.Dock = DockStyle.Fill;
            lblEmpty.Font = new Font("Segoe UI", 14F);
            lblEmpty.ForeColor = Color.Gray;
            lblEmpty.Name = "lblEmpty";
            lblEmpty.RightToLeft = L.RightToLeft;
            lblEmpty.Text = L.T("لا توجد خدمات بعد — اضغط ➕ لإضافة خدمة");
            lblEmpty.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // panelSidebar
            // 
            panelSidebar.BackColor = Color.FromArgb(31, 41, 55);
            panelSidebar.Controls.Add(flowServices);
            panelSidebar.Controls.Add(panelSidebarBottom);
            panelSidebar.Dock = DockStyle.Left;
            panelSidebar.Name = "panelSidebar";
            panelSidebar.Width = 72;
            // 
            // flowServices
            // 
            flowServices.AutoScroll = true;
            flowServices.Dock = DockStyle.Fill;
            flowServices.FlowDirection = FlowDirection.TopDown;
            flowServices.Name = "flowServices";
            flowServices.Padding = new Padding(0, 8, 0, 0);
            flowServices.WrapContents = false;
            // 
            // panelSidebarBottom
            // 
            panelSidebarBottom.Controls.Add(btnAdd);
            panelSidebarBottom.Controls.Add(btnTheme);
            panelSidebarBottom.Controls.Add(btnSettings);
            panelSidebarBottom.Dock = DockStyle.Bottom;
            panelSidebarBottom.Height = 190;
            panelSidebarBottom.Name = "panelSidebarBottom";
            // 
            // btnAdd
            // 
            btnAdd.Cursor = Cursors.Hand;
            btnAdd.FlatAppearance.BorderSize = 0;
            btnAdd.FlatStyle = FlatStyle.Flat;
            btnAdd.Font = new Font("Segoe UI", 18F);
            btnAdd.ForeColor = Color.White;
            btnAdd.Location = new Point(8, 6);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new Size(56, 56);
            btnAdd.Text = "+";
            btnAdd.UseVisualStyleBackColor = false;
            btnAdd.Click += btnAdd_Click;
            // 
            // btnTheme
            // 
            btnTheme.Cursor = Cursors.Hand;
            btnTheme.FlatAppearance.BorderSize = 0;
            btnTheme.FlatStyle = FlatStyle.Flat;
            btnTheme.Font = new Font("Segoe UI Symbol", 16F);
            btnTheme.Location = new Point(8, 66);
            btnTheme.Name = "btnTheme";
            btnTheme.Size = new Size(56, 56);
            btnTheme.Text = "◐";
            btnTheme.UseVisualStyleBackColor = false;
            btnTheme.Click += btnTheme_Click;
            // 
            // btnSettings
            // 
            btnSettings.Cursor = Cursors.Hand;
            btnSettings.FlatAppearance.BorderSize = 0;
            btnSettings.FlatStyle = FlatStyle.Flat;
            btnSettings.Font = new Font("Segoe UI Symbol", 16F);
            btnSettings.Location = new Point(8, 126);
            btnSettings.Name = "btnSettings";
            btnSettings.Size = new Size(56, 56);
            btnSettings.Text = "⚙";
            btnSettings.UseVisualStyleBackColor = false;
            btnSettings.Click += btnSettings_Click;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1280, 800);
            Controls.Add(panelContent);
            Controls.Add(panelSidebar);
            Font = new Font("Segoe UI", 9F);
            MinimumSize = new Size(800, 500);
            Name = "MainForm";
            RightToLeft = L.RightToLeft;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "TelmeTor";
            panelContent.ResumeLayout(false);
            panelSidebar.ResumeLayout(false);
            panelSidebarBottom.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// The bell button is built at runtime and joins the same bottom panel as the designer
        /// buttons. Its glyph is switched between bell and slashed bell by ApplyFocusState.
        /// </summary>
        void CreateFocusButton()
        {
            btnFocus = new Button
            {
                Cursor = Cursors.Hand,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Emoji", 15F),
                Size = new Size(56, 56),
                Text = "\U0001F514",
                UseVisualStyleBackColor = false,
            };
            btnFocus.FlatAppearance.BorderSize = 0;
            btnFocus.Click += (s, e) => ShowFocusMenu();
            panelSidebarBottom.Controls.Add(btnFocus);
        }

        /// <summary>
        /// The immediate ApplyFocusState call sets the icon and page flags before the first tick,
        /// which otherwise would arrive 30 seconds later.
        /// </summary>
        void StartFocusTimer()
        {
            _focusTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            _focusTimer.Tick += (s, e) => ApplyFocusState();
            _focusTimer.Start();
            ApplyFocusState();
        }

        /// <summary>
        /// A timed or indefinite do-not-disturb wins over the schedule, and the schedule is ignored
        /// on the free license.
        /// </summary>
        bool IsFocusActive()
        {
            // long.MaxValue marks "until cancelled" and never expires.
            if (_settings.DndUntilTicks == long.MaxValue) return true;
            if (_settings.DndUntilTicks > 0)
            {
                if (DateTime.Now.Ticks < _settings.DndUntilTicks) return true;
                // Clearing and saving an elapsed deadline means later calls skip this branch and
                // the cancel menu item becomes disabled.
                _settings.DndUntilTicks = 0;   // expired
                SaveSettings();
            }
            if (_settings.DndScheduleEnabled && !LicenseManager.IsFree)
            {
                // Minutes since midnight, so 14:30 gives 870.
                int now = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
                int start = _settings.DndStartMinutes, end = _settings.DndEndMinutes;
                // An equal start and end means the schedule is never active, not active all day.
                if (start == end) return false;
                if (start < end) return now >= start && now < end;
                // With start 22:00 (1320) and end 07:00 (420), 23:00 (1380) and 06:00 (360) are
                // inside, while 12:00 (720) is outside.
                return now >= start || now < end;  // spans midnight
            }
            return false;
        }

        // Effective "silence notifications" state: controlled by the toggle OR
        // by focus mode/do-not-disturb OR the settings password lock.
        bool ShouldBlockNotifications()
        {
            return !_settings.NotificationsEnabled || IsFocusActive() || _locked;
        }

        /// <summary>
        /// If the hook script fails to register, the failure is swallowed so the remaining setup
        /// still runs.
        /// </summary>
        async Task AttachNotificationControl(WebView2 view)
        {
            try { await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(NotificationHookJsV2); }
            catch { }
            // Navigation replaces the page's window object, so the block flag is pushed again
            // after every completed navigation.
            view.CoreWebView2.NavigationCompleted += (s, e) => PushFocusStateTo(view);
            view.CoreWebView2.IsMuted = IsSoundMutedFor(ViewServiceId(view));
            AttachNotificationClick(view);
        }

        /// <summary>
        /// This is async void so event handlers can fire and forget it. A disposed or uninitialised
        /// view is skipped, and script errors are swallowed.
        /// </summary>
        async void PushFocusStateTo(WebView2 view)
        {
            try
            {
                if (view == null || view.IsDisposed || view.CoreWebView2 == null) return;
                // Sets a page global with the per-service decision from ShouldBlockFor rather than
                // the global one.
                await view.CoreWebView2.ExecuteScriptAsync("window.__asphubBlock = " + (ShouldBlockFor(ViewServiceId(view)) ? "true" : "false") + ";");
            }
            catch { }
        }

        // Re-evaluates the effective state (focus/DND/settings lock) and pushes
        // it to the views, updates the button, and the top-bar indicator.
        void ApplyFocusState()
        {
            // active only drives the bell glyph and tooltip; blocking per view is decided by
            // ShouldBlockFor.
            bool active = IsFocusActive();
            bool block = ShouldBlockNotifications();
            if (_lastBlockState == null || _lastBlockState.Value != block)
            {
                _lastBlockState = block;
            }
            // Temporary mutes are expired before each view's mute is recomputed, so an expired
            // mute lifts on this same tick.
            ExpireTemporaryMutes();

            // Iterates a copy so the views dictionary may change while the loop runs.
            foreach (var kv in _views.ToList())
            {
                WebView2 wv = kv.Value;
                // Views still initialising are skipped; AttachNotificationControl gives them their
                // state once ready.
                if (wv.CoreWebView2 == null) continue;
                wv.CoreWebView2.IsMuted = IsSoundMutedFor(kv.Key);
                bool blk = ShouldBlockFor(kv.Key);
                // Pushes only on the first sight of a view or on a change, avoiding a script call
                // every 30 seconds. OnViewRemoved drops the entry so a recreated view is pushed
                // again.
                if (!_lastBlockPerView.TryGetValue(kv.Key, out bool prev) || prev != blk)
                {
                    _lastBlockPerView[kv.Key] = blk;
                    PushFocusStateTo(wv);
                }
            }

            if (btnFocus != null)
            {
                btnFocus.Text = active ? "\U0001F515" : "\U0001F514";   // 🔕 / 🔔
                _tip.SetToolTip(btnFocus, FocusStatusText());
            }
            UpdateMoreButtonState();
        }

        string FocusStatusText()
        {
            if (!IsFocusActive()) return L.T("عدم الإزعاج: متوقف");
            if (_settings.DndUntilTicks == long.MaxValue) return L.T("عدم الإزعاج: مفعّل حتى الإلغاء");
            // Converts the stored ticks back to a local clock time for display.
            if (_settings.DndUntilTicks > 0) return L.F("عدم الإزعاج: مفعّل حتى {0}", new DateTime(_settings.DndUntilTicks).ToString("HH:mm"));
            return L.T("عدم الإزعاج: مفعّل (حسب الجدول)");
        }

        void ShowFocusMenu()
        {
            // No menu opens while the settings lock is on.
            if (_locked) return;
            var menu = new ContextMenuStrip { RightToLeft = L.RightToLeft };
            // The first item is a disabled header showing the current status.
            menu.Items.Add(FocusStatusText()).Enabled = false;
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L.T("إيقاف الإشعارات 30 دقيقة"), null, (s, e) => SetFocusFor(TimeSpan.FromMinutes(30)));
            menu.Items.Add(L.T("إيقاف الإشعارات ساعة"), null, (s, e) => SetFocusFor(TimeSpan.FromHours(1)));
            menu.Items.Add(L.T("إيقاف الإشعارات ساعتين"), null, (s, e) => SetFocusFor(TimeSpan.FromHours(2)));
            menu.Items.Add(L.T("إيقاف الإشعارات 4 ساعات"), null, (s, e) => SetFocusFor(TimeSpan.FromHours(4)));
            menu.Items.Add(L.T("حتى صباح الغد (08:00)"), null, (s, e) =>
            {
                // The deadline is 08:00 on the day after today's date. Chosen at 23:00 Monday it
                // ends Tuesday 08:00, but chosen at 01:00 Tuesday it ends Wednesday 08:00.
                _settings.DndUntilTicks = DateTime.Today.AddDays(1).AddHours(8).Ticks;
                SaveSettings(); ApplyFocusState();
            });
            menu.Items.Add(L.T("حتى الإلغاء"), null, (s, e) =>
            {
                _settings.DndUntilTicks = long.MaxValue;
                SaveSettings(); ApplyFocusState();
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L.T("إلغاء عدم الإزعاج"), null, (s, e) =>
            {
                _settings.DndUntilTicks = 0;
                SaveSettings(); ApplyFocusState();
            }).Enabled = _settings.DndUntilTicks != 0;
            // Disposal is posted to the message queue so it runs after the close event has
            // finished.
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            // Anchors to the More button when it is visible, otherwise to the bell.
            var anchor = (_btnMore != null && _btnMore.Visible) ? (Control)_btnMore : btnFocus;
            TrackMenu(menu);
            menu.Show(anchor, anchor.Width / 2, anchor.Height / 2);
        }

        void SetFocusFor(TimeSpan duration)
        {
            // Chosen at 14:10 for 30 minutes, the deadline is 14:40. IsFocusActive clears it once
            // that time has passed.
            _settings.DndUntilTicks = DateTime.Now.Add(duration).Ticks;
            SaveSettings();
            ApplyFocusState();
        }

        // ---------------------------------------------------------
        // Service hibernation: services never used this session are
        // loaded lazily; untouched ones can be paused to save memory.
        // ---------------------------------------------------------
        void StartHibernateTimer()
        {
            // Both the pause check and the periodic wake run on the same one-minute tick.
            _hibernateTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            _hibernateTimer.Tick += (s, e) => { CheckHibernation(); CheckPeriodicWake(); };
            _hibernateTimer.Start();
        }

        /// <summary>
        /// Stamps the service being left as well as the new one, so the left service's grace period
        /// counts from when it was left.
        /// </summary>
        void OnServiceUsed(string id)
        {
            DateTime now = DateTime.Now;
            if (_lastActiveId != null) _lastUsed[_lastActiveId] = now;   // stamp when leaving a service
            _lastUsed[id] = now;
            _lastActiveId = id;
            ApplyMemoryLevels();   // this view is now active; another one is inactive
            // Remove returns true only if the service was paused, and then its button loses the
            // paused look.
            if (_hibernated.Remove(id) && _buttons.TryGetValue(id, out var btn2))
                btn2.Hibernated = false;
        }

        // Periodically wake paused services for a short while so their
        // notifications still arrive; they pause again afterwards.
        async void CheckPeriodicWake()
        {
            // _waking stops overlapping runs, since this async void method awaits view creation
            // and further ticks can arrive meanwhile.
            if (_waking || !_settings.HibernateEnabled || _locked) return;
            if (LicenseManager.IsFree) return;
            DateTime now = DateTime.Now;
            var due = new List<string>();
            foreach (string hid in _hibernated.ToList())
            {
                var svc = _services.FirstOrDefault(x => x.Id == hid);
                if (svc == null || !svc.WakeOr(_settings.HibernateWakeEnabled)) continue;
                // A service never woken before measures from _lastWake instead.
                if (!_lastWakeOf.TryGetValue(hid, out DateTime last)) last = _lastWake;
                // The wake interval is floored at 10 minutes, so a configured 3 acts as 10.
                if (now - last >= TimeSpan.FromMinutes(Math.Max(10, svc.WakeEveryOr(_settings.HibernateWakeEvery)))) due.Add(hid);
            }
            if (due.Count == 0) return;

            int n = 0; TimeSpan stay = TimeSpan.Zero;
            _waking = true;
            try
            {
                foreach (string id in due)
                {
                    var svc = _services.FirstOrDefault(x => x.Id == id);
                    // Re-checks that the service is allowed and still paused. Remove fails if
                    // another path already resumed it.
                    if (svc == null || !IsServiceAllowed(svc) || !_hibernated.Remove(id)) continue;
                    _lastWakeOf[id] = now;
                    TimeSpan pause   = TimeSpan.FromMinutes(Math.Max(5, svc.PauseMinutesOr(_settings.HibernateMinutes)));
                    stay = TimeSpan.FromMinutes(Math.Max(1, svc.WakeForOr(_settings.HibernateWakeFor)));
                    if (_buttons.TryGetValue(id, out var btn)) btn.Hibernated = false;
                    // With pause 30 and stay 2, last use becomes now minus 28 minutes.
                    // CheckHibernation then sees 30 elapsed two minutes later and pauses it again.
                    _lastUsed[id] = now - pause + stay;   // pauses again after `stay`
                    await EnsureViewAsync(svc);
                    n++;
                }
            }
            catch (Exception ex) { AppLog.Error("PeriodicWake", ex); }
            finally { _waking = false; }
            // The logged minutes are the stay of the last service woken in this run.
            if (n > 0) AppLog.Info("Periodic wake: " + n + " paused services for " + (int)stay.TotalMinutes + " min");
        }

        void CheckHibernation()
        {
            if (!_settings.HibernateEnabled || _locked) return;
            if (LicenseManager.IsFree) return;
            DateTime now = DateTime.Now;
            foreach (string id in _views.Keys.ToList())
            {
                // The visible service is never paused.
                if (id == _activeId) continue;
                var svc = _services.FirstOrDefault(x => x.Id == id);
                if (svc == null || !svc.CanPause()) continue;
                if (!_lastUsed.TryGetValue(id, out DateTime last)) { _lastUsed[id] = now; continue; } // never backfill from start — wait for the real grace period
                // The grace period is floored at 5 minutes.
                if (now - last >= TimeSpan.FromMinutes(Math.Max(5, svc.PauseMinutesOr(_settings.HibernateMinutes)))) HibernateService(id);
            }
        }

        void HibernateService(string id)
        {
            if (id == _activeId) return;
            var svcH = _services.FirstOrDefault(x => x.Id == id);
            if (svcH != null && svcH.IsWhatsApp() && !svcH.WaAllowPause) return;   // WhatsApp stays live unless pausing is allowed
            if (!_views.TryGetValue(id, out WebView2 wv)) return;
            // The badge is read before OnViewRemoved clears _unread and is restored afterwards, so
            // the sidebar count survives the pause.
            _unread.TryGetValue(id, out int badge);     // keep the unread badge across pause/resume
            // The view is detached from the panel before disposal, and the dictionary entry is
            // removed so later lookups treat the service as unloaded.
            panelContent.Controls.Remove(wv);
            wv.Dispose();
            _views.Remove(id);
            OnViewRemoved(id);
            if (badge > 0) { _unread[id] = badge; UpdateUnreadTotals(); }
            _hibernated.Add(id);
            // The button shows the paused look together with the kept badge count.
            if (_buttons.TryGetValue(id, out var btn)) { btn.Hibernated = true; btn.UnreadCount = BadgeCountFor(id); }
        }

        void AddHibernateMenuItems(ContextMenuStrip menu, ServiceItem svc)
        {
            menu.Items.Add(new ToolStripSeparator());
            // Enablement mirrors HibernateService's own guards and also requires a loaded view.
            menu.Items.Add(L.T("إيقاف مؤقت الآن"), null, (s, e) => HibernateService(svc.Id))
                .Enabled = svc.Id != _activeId && _views.ContainsKey(svc.Id) && !(svc.IsWhatsApp() && !svc.WaAllowPause);
            // One toggle: pause this service in the background when unused.
            var pause = new ToolStripMenuItem(L.T("إيقاف مؤقت عند عدم الاستخدام")) { Checked = svc.CanPause() };
            pause.Click += (s, e) => TogglePause(svc.Id);
            menu.Items.Add(pause);
        }

        void TogglePause(string serviceId)
        {
            var svc = _services.FirstOrDefault(x => x.Id == serviceId);
            if (svc == null) return;
            // WhatsApp asks for confirmation only when entering pause; declining leaves the
            // setting unchanged and unsaved.
            bool enterPause = !svc.CanPause();
            if (enterPause && svc.IsWhatsApp() && !AddServiceForm.ConfirmWhatsAppPause(this)) return;
            svc.SetPause(enterPause);
            SaveServices();
        }

        void OnSettingsLoaded()
        {
            LoadAppIcon();
            RestoreWindowPlacement();
            LoadQuickReplies();
        }

        void CreateStageUi()
        {
            CreateFocusButton();
            CreateWorkspaceBar();
            EnableDragReorder();
            CreateTipBanner();
            AddTrayStatusItem();
            CreateUpdateBanner();
            CreateLicenseUi();
            CreateQuickReplyUi();
            CreateRealEstateBarButton();
        }

        void StartStageTimers()
        {
            StartFocusTimer();
            StartHibernateTimer();
            StartUpdateChecks();
            StartTeamSync();
            StartPhoneTailTimer();
            StartChatPhoneDiag();
            StartRealEstateButtonTimer();
        }

        /// <summary>
        /// The awaited steps finish before navigation starts, so scripts registered for document
        /// creation already apply to the first page.
        /// </summary>
        async Task ConfigureViewBeforeNavigateAsync(WebView2 view, ServiceItem svc)
        {
            AttachUnreadTracking(view, svc.Id);
            await AttachNotificationControl(view);
            AttachZoom(view, svc.Id);
            await ApplyAdvancedOptions(view, svc);
            AttachPendingNavigation(view, svc.Id);
            await AttachKeyForwarding(view);
            await AttachMenuCloser(view);
            await AttachQuickReplies(view, svc);
            ApplyMemoryLevel(view, svc.Id);
            await AttachWaAutoRefresh(view, svc);
            await AttachWaHideBanner(view, svc);
            AttachPhoneTail(view, svc);
            AttachAccountTag(view, svc);
            await AttachRealEstateButton(view, svc);
        }

        /// <summary>
        /// A service is shown only when it is allowed (not hidden and not license-blocked) and
        /// belongs to the active workspace.
        /// </summary>
        bool IsServiceShown(ServiceItem svc)
        {
            if (!IsServiceAllowed(svc)) return false;
            return IsInActiveWorkspace(svc);
        }

        bool IsServiceAllowed(ServiceItem svc)
        {
            if (_settings.HiddenServiceIds != null && _settings.HiddenServiceIds.Contains(svc.Id)) return false;
            if (LicenseManager.IsBlocked(svc, _services, _settings)) return false;
            return true;
        }

        /// <summary>
        /// Returns true for every service.
        /// </summary>
        bool ShouldPreload(ServiceItem svc)
        {
            return true;
        }

        /// <summary>
        /// Rebuilds a button's indicators from the current dictionaries, so a recreated button
        /// matches existing state such as unread count and paused look.
        /// </summary>
        void OnButtonCreated(ServiceButton btn)
        {
            btn.UnreadCount = BadgeCountFor(btn.Service.Id);
            btn.NotificationsMuted = IsServiceSilenced(btn.Service);
            btn.Hibernated = _hibernated.Contains(btn.Service.Id);
            btn.WaBusiness = btn.Service.IsWhatsApp() ? WaBusinessFor(btn.Service.Id) : (bool?)null;
            // The phone tail applies only to WhatsApp, Instagram and Telegram-preset services; the
            // others get null.
            btn.PhoneTail = (btn.Service.IsWhatsApp() || btn.Service.IsInstagram() || btn.Service.IsTelegramPreset()) ? PhoneTailFor(btn.Service.Id) : null;
            AttachDragSource(btn);
        }

        void OnServiceSelected(string id)
        {
            UpdateTitle();
            OnServiceUsed(id);
            UpdateKeepBanner();
            UpdateRealEstateBarButton();
            ShowTipOnce("service-menu", L.T("نصيحة: اضغط بالزر اليمين على أي خدمة في الشريط الجانبي لخياراتها: الإشعارات، الأقسام، التكبير، الإيقاف المؤقت، والتعديل. للبحث السريع: Ctrl+Shift+K"));
        }

        void OnThemeApplied(Theme t)
        {
            ApplyUpdateBannerTheme(t);
            ApplyLicenseBannerTheme(t);
            ApplyWorkspaceBarTheme(t);
            ApplyQuickReplyTheme(t);
        }

        /// <summary>
        /// After settings change, DevTools availability follows DeveloperMode on every initialised
        /// view.
        /// </summary>
        void OnSettingsApplied()
        {
            UpdateUnreadTotals();
            ApplyFocusState();
            UpdateWorkspaceBar();
            RunQueuedRecreate();
            EnforceAllowedServices();
            OnTeamSettingsMaybeChanged();
            PushQuickRepliesToAllViews();
            NotifyLanguageChangedByTeam();
            ApplyWaAutoRefreshToAllViews();
            ApplyWaHideBannerToAllViews();
            foreach (var wv in _views.Values)
                if (wv.CoreWebView2 != null) wv.CoreWebView2.Settings.AreDevToolsEnabled = _settings.DeveloperMode;
        }

        /// <summary>
        /// Dropping the per-view block memory makes ApplyFocusState push again when the service's
        /// view is recreated.
        /// </summary>
        void OnViewRemoved(string id)
        {
            _unread.Remove(id);
            _lastBlockPerView.Remove(id);
            UpdateUnreadTotals();
        }

        void AddStageMenuItems(ContextMenuStrip menu, ServiceItem svc)
        {
            AddHibernateMenuItems(menu, svc);
            AddWorkspaceMenuItems(menu, svc);
            AddZoomMenuItems(menu, svc);
            AddNotificationMenuItems(menu, svc);
        }

        bool HandleStageShortcut(Keys keyData)
        {
            // Quick-reply shortcuts get the first chance at a key, before the general shortcuts.
            if (HandleQuickReplyShortcut(keyData)) return true;
            return HandleShortcutKeys(keyData);
        }

        Button[] GetBottomButtons()
        {
            // Fixed order: add, focus and quick reply when created, then theme and settings.
            var buttons = new System.Collections.Generic.List<Button> { btnAdd };
            if (btnFocus != null) buttons.Add(btnFocus);
            if (btnQuickReply != null) buttons.Add(btnQuickReply);
            buttons.Add(btnTheme);
            buttons.Add(btnSettings);
            return buttons.ToArray();
        }

        /// <summary>
        /// Keeps the current service if it is still shown, otherwise selects the first shown one.
        /// If none is shown, it clears the selection and hides all views.
        /// </summary>
        void SelectFirstShownIfNeeded()
        {
            var active = _services.FirstOrDefault(x => x.Id == _activeId);
            if (active != null && IsServiceShown(active)) { SelectService(active.Id); return; }
            var first = _services.FirstOrDefault(IsServiceShown);
            if (first != null) SelectService(first.Id);
            else
            {
                _activeId = null;
                foreach (var wv in _views.Values) wv.Visible = false;
                UpdateTitle();
            }
        }

        void RunPendingExternalCommand()
        {
            // The field is cleared before dispatch so the command runs once. BeginInvoke defers it
            // until the current message finishes.
            var args = _pendingExternalCommand;
            _pendingExternalCommand = null;
            if (args != null) BeginInvoke((Action)(() => HandleExternalCommand(args)));
        }

        public void HandleExternalCommand(string[] args)
        {
            HandleExternalCommand(args, false);
        }
    }
}
