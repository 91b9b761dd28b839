/*
 * Manages the main window's services: selecting, adding, hiding and removing them, plus theming,
 * sidebar layout and applying settings. Each service gets its own WebView2 view, created on first
 * selection and kept in _views by service id. The view is set up asynchronously with a shared
 * environment and per-service profile options before it navigates. Edits to _services and
 * _settings are stored through SaveServices and SaveSettings, which call MarkTeamDirty; then the
 * sidebar is rebuilt and the selection is repaired. Theme and icon-size changes go through
 * ApplyTheme and ApplyIconSize, and FitSidebarBottom fits the bottom buttons into the leftover
 * sidebar height.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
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
        /// <summary>يفتح الخدمة المحددة ويعرضها فقط (البقية تبقى محمّلة في الخلفية).</summary>
        private async void SelectService(string id)
        {
            // The lookup is by id, so an id that is no longer in _services returns here without
            // touching the title, the buttons or the views.
            var svc = _services.FirstOrDefault(s => s.Id == id);
            if (svc == null) return;
            // خدمة غير ظاهرة في مساحة العمل الحالية لا تُفتح.
            if (!IsServiceShown(svc)) return;

            // The active id and the title are set before any await, so they reflect the choice
            // immediately even while a new view is still initializing.
            _activeId = id;
            Text = AppTitle + " - " + svc.Name;

            // Only the button whose key equals id ends up selected; every other button is cleared.
            foreach (var kv in _buttons) kv.Value.Selected = kv.Key == id;
            EnsureServiceButtonVisible(id);
            OnServiceSelected(id);

            WebView2 view;
            // TryGetValue decides whether this is a first selection: an existing view is reused
            // with its already loaded page instead of being rebuilt.
            bool isNew = !_views.TryGetValue(id, out view);
            if (isNew) view = CreateViewControl(svc);

            // إظهار التبويب الحالي وإخفاء البقية
            foreach (var kv in _views) kv.Value.Visible = kv.Key == id;
            // Raises the chosen view in the z-order of its parent so it covers any other control
            // in the content panel.
            view.BringToFront();

            // Initialization only runs for a view created in this call. Because the method is
            // async void, exceptions from InitWebView must be caught here, since they cannot reach
            // the caller.
            if (isNew)
            {
                try { await InitWebView(view, svc); }
                catch (Exception ex)
                {
                    // قد يُغلق النموذج (وتُزال الخدمة) أثناء التهيئة الطويلة
                    // (استخراج بيئة WebView2) — لا تُعرض الرسالة على نموذج مُغلق.
                    if (view.IsDisposed || !_views.ContainsValue(view)) return;
                    // The failure is logged with the service name, then reported in a dialog owned
                    // by the form that shows the exception message.
                    AppLog.Error("SelectService " + svc.Name, ex);
                    MessageBox.Show(this, L.F("تعذّر تشغيل WebView2 للخدمة \"{0}\".\n\n{1}", svc.Name, ex.Message),
                                    "TelmeTor", MessageBoxButtons.OK, MessageBoxIcon.Error,
                                    MessageBoxDefaultButton.Button1, L.MsgOptions);
                }
            }
        }

        /// <summary>
        /// Awaits the shared environment, then creates the core with profile options built from
        /// svc.Id, so each service id gets its own profile options. After that it applies settings,
        /// wires events and runs pre-navigation setup, and only then calls Navigate. Handlers are
        /// attached before Navigate so the first page load already goes through them.
        /// </summary>
        private async Task InitWebView(WebView2 view, ServiceItem svc)
        {
            var env = await GetSharedEnvironmentAsync();
            await view.EnsureCoreWebView2Async(env, CreateProfileOptions(env, svc.Id));
            // The view can be disposed during the awaits above, for example when its service is
            // removed. Returning here keeps the remaining steps off a view that is gone or has no
            // core.
            if (view.IsDisposed || view.CoreWebView2 == null) return;

            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // DevTools and the status bar are set once, from the settings in force when this view
            // initializes.
            view.CoreWebView2.Settings.AreDevToolsEnabled = _settings.DeveloperMode;
            ApplyColorScheme(view);

            // كتم الأصوات حسب الإعداد
            view.CoreWebView2.IsMuted = _settings.MuteSounds;

            // إشعارات سطح المكتب حسب الإعداد
            view.CoreWebView2.PermissionRequested += (s, e) =>
            {
                // The handler reads _settings at the time of each request, so a later change to
                // NotificationsEnabled applies to the next request without resubscribing.
                // Permission kinds other than notifications are left in their default state.
                if (e.PermissionKind == CoreWebView2PermissionKind.Notifications)
                    e.State = _settings.NotificationsEnabled
                        ? CoreWebView2PermissionState.Allow
                        : CoreWebView2PermissionState.Deny;
            };
            // The id is copied into a local so the handler keeps referring to this service when it
            // fires later.
            string serviceId = svc.Id;
            view.CoreWebView2.FaviconChanged += async (s, e) =>
                await FetchIconAsync(view, serviceId, false);

            // طلبات النوافذ الجديدة (target=_blank) تُعالَج حسب الخدمة
            string popupServiceId = svc.Id;
            // Popup requests from this view are passed to HandleNewWindow together with the id of
            // the service that raised them.
            view.CoreWebView2.NewWindowRequested += (s, e) => HandleNewWindow(popupServiceId, e);

            // Awaited so that any configuration completes before the first navigation starts.
            await ConfigureViewBeforeNavigateAsync(view, svc);
            view.CoreWebView2.Navigate(svc.Url);
        }



        /// <summary>
        /// Builds a new context menu on each call; every item's lambda captures this button's svc,
        /// so actions apply to that service even if the selection changes.
        /// </summary>
        private void ShowServiceMenu(ServiceButton btn)
        {
            ServiceItem svc = btn.Service;
            ContextMenuStrip menu = new ContextMenuStrip { RightToLeft = L.RightToLeft };

            menu.Items.Add(L.T("إعادة تحميل"), null, (s, e) =>
            {
                WebView2 v;
                // Reload only acts on a view that exists and has a core; for a service that was
                // never selected, the item does nothing.
                if (_views.TryGetValue(svc.Id, out v) && v.CoreWebView2 != null)
                    v.CoreWebView2.Reload();
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L.T("تعديل..."), null, (s, e) => EditService(svc.Id));
            menu.Items.Add(L.T("تغيير الأيقونة..."), null, (s, e) => ChooseIcon(svc.Id));
            // Enabled only when the service has a custom icon or a built-in icon name, because
            // otherwise it already uses the site icon.
            menu.Items.Add(L.T("استخدام أيقونة الموقع"), null,
                (s, e) => UseSiteIcon(svc.Id)).Enabled = svc.CustomIcon || !string.IsNullOrEmpty(svc.BuiltInIcon);
            AddStageMenuItems(menu, svc);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L.T("حذف الخدمة"), null, (s, e) => RemoveService(svc));
            // إخفاء من هذا الجهاز: للخدمات المشتركة مع الفريق فقط
            if (TeamConfigured() && !svc.LocalOnly)
                menu.Items.Add(L.T("إخفاء من هذا الجهاز"), null, (s, e) => HideServiceOnThisDevice(svc));

            // Disposal is posted with BeginInvoke so the menu is disposed after the current
            // message finishes, not inside its own Closed event.
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            TrackMenu(menu);
            // The menu opens at the centre of the button.
            menu.Show(btn, btn.Width / 2, btn.Height / 2);
        }

        /// <summary>
        /// Adds the id to HiddenServiceIds at most once, stores the settings, then rebuilds the
        /// sidebar and counters. Clearing _activeId first lets SelectFirstShownIfNeeded pick a
        /// replacement. The service's view is not removed here.
        /// </summary>
        private void HideServiceOnThisDevice(ServiceItem svc)
        {
            if (svc == null) return;
            // A missing list is created on demand so settings without one can still record hidden
            // ids.
            if (_settings.HiddenServiceIds == null)
                _settings.HiddenServiceIds = new List<string>();
            if (!_settings.HiddenServiceIds.Contains(svc.Id))
                _settings.HiddenServiceIds.Add(svc.Id);
            SaveSettings();
            if (_activeId == svc.Id) _activeId = null;
            BuildSidebar();
            UpdateWorkspaceBar(); // عداد المساحة الحالية لا يعدّ المخفيّ
            EnforceAllowedServices();
            SelectFirstShownIfNeeded(); // النشط المُخفى → اختر أول ظاهر
            UpdateUnreadTotals();
        }

        /// <summary>
        /// A team-shared service with service sync on is never deleted from here; the user is only
        /// offered to hide it. Otherwise, after confirmation, the view is disposed, its profile is
        /// queued for deletion, the list is saved and the selection is repaired.
        /// </summary>
        private void RemoveService(ServiceItem svc)
        {
            // خدمة مشتركة مع الفريق: الحذف من هنا يتراجع لأن المزامنة تعيد
            // فرضها — الوصول إليها عبر «إخفاء من هذا الجهاز» فقط.
            if (TeamConfigured() && _settings.SyncsTeam("services") && !svc.LocalOnly)
            {
                // A Yes answer hides the service on this device. Any other answer leaves it
                // untouched, and both paths return without deleting.
                if (MessageBox.Show(this, L.F("هذه الخدمة مشتركة مع الفريق، وحذفها يحذفها من كل الأجهزة.\n" +
                                "للحذف من الفريق استخدم تبويب «الفريق» في الإعدادات.\n\n" +
                                "هل تريد إخفاء \"{0}\" من هذا الجهاز فقط؟", svc.Name),
                                "TelmeTor", MessageBoxButtons.YesNo, MessageBoxIcon.Information,
                                MessageBoxDefaultButton.Button1, L.MsgOptions)
                    == DialogResult.Yes)
                    HideServiceOnThisDevice(svc);
                return;
            }
            // Button2 is the default, so pressing Enter answers No and keeps the service.
            if (MessageBox.Show(this, L.F("هل تريد حذف الخدمة \"{0}\" من القائمة؟", svc.Name), "TelmeTor",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button2, L.MsgOptions) != DialogResult.Yes)
                return;

            WebView2 view;
            if (_views.TryGetValue(svc.Id, out view))
            {
                // The view is taken out of the panel, disposed and then dropped from _views.
                // SelectService's catch relies on that last step when it checks
                // _views.ContainsValue.
                panelContent.Controls.Remove(view);
                view.Dispose();
                _views.Remove(svc.Id);
            }
            OnViewRemoved(svc.Id);
            // The profile is queued for deletion by service id, whether or not the service ever
            // had a view.
            QueueProfileDelete(svc.Id);

            _services.Remove(svc);
            SaveServices();

            if (_activeId == svc.Id) _activeId = null;
            BuildSidebar();
            // When nothing is active, the first service in list order is selected. With no
            // services left, the title falls back to the bare AppTitle.
            if (_activeId == null && _services.Count > 0) SelectService(_services[0].Id);
            else if (_services.Count == 0) Text = AppTitle;
        }

        // ── إضافة/حفظ ───────────────────────────────
        private void btnAdd_Click(object sender, EventArgs e)
        {
            // Adding is ignored entirely while the window is locked.
            if (_locked) return;
            // الحد المجاني: خدمتان فقط (الخدمات المخفية لا تُحتسب)
            if (TelmeTor.Services.LicenseManager.IsFree && _services.Count(x => _settings.HiddenServiceIds == null ||
                    !_settings.HiddenServiceIds.Contains(x.Id)) >= 2)
            {
                // This runs under the free license once two or more services are visible. For
                // example, three services with one hidden counts as 2 and lands here; if the
                // hidden list is null, every service counts.
                UpgradeForm.ShowFor(this, L.T("الرخصة المجانية تسمح بخدمتين فقط."));
                return;
            }
            // The using block disposes the dialog once its result has been read.
            using (AddServiceForm f = new AddServiceForm())
            {
                // الفريق مُعدّ والخدمات مُزامَنة: الخدمة الجديدة خاصة بهذا الجهاز افتراضياً.
                f.DefaultLocalOnly = TeamConfigured() && _settings.SyncsTeam("services");
                // أقسام مساحات العمل، مع تحديد المساحة النشطة افتراضياً.
                WorkspaceItem active = ActiveWorkspace();
                // Only the active workspace is preselected; with none active, an empty array
                // leaves every section unchecked.
                f.SetSections(_settings.Workspaces,
                    active != null ? new[] { active.Id } : Array.Empty<string>());
                // Cancel or a null result returns with nothing added.
                if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
                ServiceItem svc = f.Result;
                // The new Order is one past the current maximum, so gaps cause no clash. For
                // example, orders 0, 3 and 5 give 6, and an empty list gives 0.
                svc.Order = _services.Count == 0 ? 0 : _services.Max(s => s.Order) + 1;
                _services.Add(svc);
                SaveServices();
                // خدمة خارج المساحة النشطة: العودة لعرض كل المساحات كي تظهر الخدمة الجديدة.
                if (!string.IsNullOrEmpty(_settings.ActiveWorkspaceId) && !IsInActiveWorkspace(svc))
                {
                    // Clearing the active workspace is saved at once, before the sidebar is
                    // rebuilt from it.
                    _settings.ActiveWorkspaceId = null;
                    SaveSettings();
                }
                BuildSidebar();
                UpdateWorkspaceBar();
                // Selection comes after BuildSidebar so the new service's button already exists to
                // be marked selected and highlighted.
                SelectService(svc.Id);
                // تمييز مؤقت للخدمة الجديدة ليلحظها المستخدم في الشريط
                ServiceButton nb;
                // The highlight is set only if the rebuilt sidebar produced a button for the new
                // id.
                if (_buttons.TryGetValue(svc.Id, out nb)) nb.Highlight = true;
            }
        }

        /// <summary>
        /// On failure the in-memory list keeps the change and the error is shown. MarkTeamDirty
        /// sits after Save inside the try, so a failed save does not mark the team state.
        /// </summary>
        private void SaveServices()
        {
            try
            {
                ServiceStore.Save(_services);
                MarkTeamDirty();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, L.F("تعذّر حفظ قائمة الخدمات:\n{0}", ex.Message), "TelmeTor",
                                MessageBoxButtons.OK, MessageBoxIcon.Error,
                                MessageBoxDefaultButton.Button1, L.MsgOptions);
            }
        }



        /// <summary>يفتح الروابط الخارجية حصراً بالمخططات الآمنة (لا file:/javascript:).</summary>
        private static void OpenExternal(string url)
        {
            // Null becomes an empty string, and only absolute URIs parse. A relative, malformed or
            // null link, or a scheme missing from AllowedExternalSchemes, is logged and dropped.
            Uri uri;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out uri) ||
                !AllowedExternalSchemes.Contains(uri.Scheme.ToLowerInvariant()))
            {
                // Only the part before '?' is logged, so query strings are kept out of the log.
                AppLog.Info("Blocked external link: " + (url ?? "").Split('?')[0]);
                return;
            }
            try
            {
                // UseShellExecute hands the URI to the shell's default handler. Any launch
                // exception is swallowed, so the caller just sees no effect.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch { }
        }



        /// <summary>
        /// This runs each time the window handle is created, including re-creation, so a new handle
        /// gets the current theme's title bar again.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ThemeManager.ApplyTitleBar(this, ThemeManager.Current);
        }

        /// <summary>
        /// Pushes the current theme's colours onto the panels and bottom buttons. It then
        /// invalidates the service buttons so they repaint, and syncs each view's colour scheme,
        /// the lock panel and the sign-in UI.
        /// </summary>
        private void ApplyTheme()
        {
            Theme t = ThemeManager.Current;
            panelSidebar.BackColor = t.SidebarBack;
            flowServices.BackColor = t.SidebarBack;
            LayoutServicesScroll();
            panelSidebarBottom.BackColor = t.SidebarBottomBack;
            panelContent.BackColor = t.ContentBack;
            lblEmpty.BackColor = t.ContentBack;
            lblEmpty.ForeColor = t.ContentFore;
            ApplyTitleBarTheme(t); // شريط التطبيق وعنوانه ولونه بحسب الثيم
            if (_emptyBrand != null)
            {
                _emptyBrand.BackColor = t.ContentBack;
                _emptyBrand.ApplyTheme(t);
            }

            foreach (var b in GetBottomButtons())
            {
                b.BackColor = t.SidebarBottomBack;
                b.ForeColor = t.SidebarFore;
                b.FlatAppearance.MouseOverBackColor = t.HoverBack;
                b.FlatAppearance.MouseDownBackColor = t.SelectedBack;
            }
            // Runs after the bottom-button loop so the More button's focus colour is set by its
            // own rules, not overwritten by the loop.
            UpdateMoreButtonState(); // حالة عدم الإزعاج (تلوين زر المزيد) تبقى تحت الثيم
            _tip.SetToolTip(btnTheme, L.F("الثيم: {0}", L.T(t.DisplayName)));
            ThemeManager.ApplyTitleBar(this, t);

            // Service buttons draw themselves, so they are only invalidated to repaint with the
            // new theme.
            foreach (ServiceButton b in _buttons.Values) b.Invalidate();
            foreach (WebView2 v in _views.Values) ApplyColorScheme(v);
            if (_lockPanel != null) _lockPanel.ApplyTheme(t);
            ApplySignInTheme(t);
            OnThemeApplied(t);
        }

        /// <summary>يزامن وضع WebView2 مع الثيم (الصفحات تظهر داكنة/فاتحة مع التطبيق).</summary>
        private static void ApplyColorScheme(WebView2 view)
        {
            try
            {
                // A view that is null or has no core yet is skipped; it gets its scheme later
                // through InitWebView. Exceptions are swallowed so theming never fails on a single
                // view.
                if (view == null || view.CoreWebView2 == null) return;
                view.CoreWebView2.Profile.PreferredColorScheme =
                    ThemeManager.Current.IsDark
                        ? CoreWebView2PreferredColorScheme.Dark
                        : CoreWebView2PreferredColorScheme.Light;
            }
            catch { }
        }



        // ── الوضع الداكن/الفاتح ──────────────────────
        private void ApplySidebarPosition()
        {
            // الشريط على اليسار ما لم يُختر اليمين
            bool left = !string.Equals(_settings.SidebarPosition, "Right", StringComparison.OrdinalIgnoreCase);
            // Any value other than "Right" in any letter case, including null, docks the sidebar
            // on the left.
            panelSidebar.Dock = left ? DockStyle.Left : DockStyle.Right;
            // Each service button's indicator is moved to the same side as the sidebar.
            foreach (ServiceButton b in _buttons.Values) b.IndicatorOnLeft = left;
        }

        /// <summary>
        /// The current theme is set first, then its key is stored, then everything repaints from
        /// ThemeManager.Current.
        /// </summary>
        private void SetTheme(Theme theme)
        {
            ThemeManager.Current = theme;
            _settings.Theme = theme.Key;
            SaveSettings();
            ApplyTheme();
        }

        private void btnTheme_Click(object sender, EventArgs e)
        {
            // Each click advances to whatever ThemeManager.Next returns after the current theme.
            SetTheme(ThemeManager.Next(ThemeManager.Current));
        }

        private void btnSettings_Click(object sender, EventArgs e)
        {
            OpenSettings();
        }

        /// <summary>تغيير موضع شريط الخدمات (يسار/يمين).</summary>
        private void SetSidebarPosition(string position)
        {
            _settings.SidebarPosition = position;
            SaveSettings();
            ApplySidebarPosition();
        }





        /// <summary>
        /// Unlike SaveServices, a failed settings save is swallowed silently, and MarkTeamDirty
        /// still runs.
        /// </summary>
        private void SaveSettings()
        {
            try { SettingsStore.Save(_settings); } catch { }
            MarkTeamDirty();
        }

        /// <summary>
        /// Ignored while locked. The dialog is disposed before PromptLanguageRestartIfChanged runs.
        /// </summary>
        private void OpenSettings()
        {
            if (_locked) return;
            using (SettingsForm f = new SettingsForm(_settings, _services, _quickReplies))
            {
                f.StatusText = BuildStatusText();
                RunSettingsDialog(f);
            }
            PromptLanguageRestartIfChanged();
        }

        /// <summary>يعرض الإعدادات موصولاً بالتفاعل المباشر (حفظ ذاتي/ثيم فوري/فحص تحديثات).</summary>
        private void RunSettingsDialog(SettingsForm f)
        {
            // تطبيق فوري لنتيجة الإعدادات (النصوص المحفوظة والإعدادات والخدمات)
            f.Applied += (s, e) =>
            {
                // The quick replies, settings and services coming from the dialog are cloned, so
                // the main window never shares objects with the form.
                SetQuickRepliesFromSettings(f.ResultQuickReplies.Select(r => r.Clone()).ToList());
                AppSettings mergedSettings = f.ResultSettings.Clone();
                mergedSettings.TeamSeen = _settings.TeamSeen; // وقت الفريق لا يُؤخذ من نافذة الإعدادات
                ApplySettingsResult(mergedSettings, f.ResultServices.Select(x => x.Clone()).ToList());
            };
            // These delegates let the dialog start an update check or reach an already staged
            // update through the main form.
            f.CheckUpdatesNow = () => CheckForUpdateForSettingsAsync();
            // إصدار محمّل سابقاً قائم: الزر يتحوّل لتثبيت مباشر بدل إعادة التحميل
            f.StagedUpdate = () => StagedUpdateForSettings();
            // Modal; the code below runs only after the dialog closes.
            f.ShowDialog(this);
            // تثبيت الإصدار المحمّل يأتي بعد إغلاق نافذة الإعدادات
            if (f.InstallUpdateRequested)
                BeginInvoke(new Action(InstallUpdateNow));
            else if (f.TeamWritten)
                // بعد الكتابة للفريق: جلب صريح بعد مهلة قصيرة.
                BeginInvoke(new Action(async () =>
                {
                    // The team pull runs one second after the dialog has closed, posted through
                    // BeginInvoke onto the UI thread.
                    await Task.Delay(1000);
                    await PullTeamAsync(false);
                }));
        }

        /// <summary>
        /// يطبّق نتيجة لوحة التحكم (إعدادات + خدمات) مع مزامنة حقول الواجهة السطحية.
        /// يعكس منطق الحفظ السابق: تحديث الـURL عند التغيّر، حذف طبقات WebView2 لمن اختفى،
        /// تطبيق الترخيص بأثر فوري.
        /// </summary>
        private void ApplySettingsResult(AppSettings newSettings, List<ServiceItem> newServices)
        {
            // Order matters here: the old _services is still needed for URL comparison,
            // QueueAdvancedRecreate and QueueProfileDeletes, so it is replaced only afterwards.
            HashSet<string> newIds = new HashSet<string>(newServices.Select(x => x.Id));

            // إزالة الخدمات المحذوفة
            foreach (string oldId in _views.Keys.ToList())
            {
                // The keys were copied with ToList, so removing entries from _views inside the
                // loop is allowed.
                if (!newIds.Contains(oldId))
                {
                    WebView2 v = _views[oldId];
                    panelContent.Controls.Remove(v);
                    v.Dispose();
                    _views.Remove(oldId);
                    OnViewRemoved(oldId); // مفتاح unread/member/silent اليتيم بعد حذف الخدمة
                }
            }

            // تحديث عناوين URL المتغيّرة وتحميل جديد
            foreach (ServiceItem svc in newServices)
            {
                ServiceItem old = _services.FirstOrDefault(x => x.Id == svc.Id);
                // Only a service that existed before, whose Url changed and whose view has a core,
                // is re-navigated; other services load their URL when first selected.
                if (old != null && old.Url != svc.Url)
                {
                    WebView2 v;
                    if (_views.TryGetValue(svc.Id, out v) && v.CoreWebView2 != null)
                        v.CoreWebView2.Navigate(svc.Url);
                }
            }

            // الخدمات ذات الخيارات المتقدمة المتغيّرة تُعاد إنشاء طبقتها
            QueueAdvancedRecreate(_services, newServices);
            // Both lists are passed while _services still holds the old ones.
            QueueProfileDeletes(_services, newServices);

            _services = newServices;
            SaveServices();

            // The active id is dropped when its service was deleted, so SelectFirstShownIfNeeded
            // can choose again.
            if (_activeId != null && !newIds.Contains(_activeId)) _activeId = null;

            // The StartWithWindows comparison must happen before _settings is replaced.
            bool startupChanged = newSettings.StartWithWindows != _settings.StartWithWindows;
            _settings = newSettings;
            SaveSettings();
            if (startupChanged)
            {
                // StartupManager is called only when that option changed; a failure shows a
                // warning and the rest still applies.
                try { StartupManager.Apply(_settings.StartWithWindows); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, L.F("تعذّر تعديل التشغيل مع Windows:\n{0}", ex.Message),
                                    "TelmeTor", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                                    MessageBoxDefaultButton.Button1, L.MsgOptions);
                }
            }

            // The theme is looked up again from the saved key so ApplyTheme below uses the new
            // choice.
            ThemeManager.Current = ThemeManager.Get(_settings.Theme);
            ApplySidebarPosition();
            ApplyIconSize();
            BuildSidebar();
            ApplyTheme();
            // Mute is re-applied to every view with a core, so the new MuteSounds value takes
            // effect without a reload.
            foreach (WebView2 v in _views.Values)
                if (v.CoreWebView2 != null) v.CoreWebView2.IsMuted = _settings.MuteSounds;
            UpdateTray();
            OnSettingsApplied();
            SelectFirstShownIfNeeded(); // خدمة اختفت بتغيير الخيارات والنشطة لم تُحذف
        }


        /// <summary>حجم زر الخدمة بالبكسل (منطقي ← يضرب بعامل الشاشة).</summary>
        private int GetButtonSize()
        {
            // "Small" maps to 44, "Large" to 64, and anything else, including null, to 56 logical
            // pixels, which DpiHelper.S then scales.
            int logical;
            switch (_settings.IconSize)
            {
                case "Small": logical = 44; break;
                case "Large": logical = 64; break;
                default: logical = 56; break;
            }
            return DpiHelper.S(logical);
        }

        private void ApplyIconSize()
        {
            int size = GetButtonSize();
            // The sidebar is the button size plus 16 logical pixels wide; at size 56 that makes it
            // 72.
            panelSidebar.Width = size + DpiHelper.S(16);
            foreach (ServiceButton b in _buttons.Values) b.SetButtonSize(size);
            FitSidebarBottom(); // شريط الأزرار السفلي مشتق من حجم الأيقونات — لا مقاس ثابت
        }

        /// <summary>
        /// يرتّب الأزرار السفلية بحسب المساحة المتبقية: صف واحد بالحجم العادي أو
        /// مصغّر، ثم شبكة صفّين، وإن لم تكفِ تُطوى كلها في زر «المزيد».
        /// </summary>
        private void FitSidebarBottom()
        {
            // _fittingBottom blocks re-entry while sizes change inside the method. The finally
            // clears it on every exit, including the early return when n is 0.
            if (_fittingBottom || panelSidebar == null || panelSidebarBottom == null || flowServices == null)
                return;
            _fittingBottom = true;
            try
            {
                Button[] buttons = GetBottomButtons().Where(b => b != null).ToArray();
                int n = buttons.Length;
                if (n == 0) return;

                int baseSize = GetButtonSize();
                int gap = DpiHelper.S(4);
                int pad = DpiHelper.S(6);
                int reserve = DpiHelper.S(4);
                int minSize = DpiHelper.S(32); // أدنى حجم قابل للنقر
                // The available space is the sidebar height, minus the workspace bar when
                // workspaces exist, minus the padding plus every control's height and vertical
                // margin in flowServices.
                int client = panelSidebar.ClientSize.Height;
                if (panelWorkspace != null && _settings.Workspaces != null && _settings.Workspaces.Count > 0)
                    client -= panelWorkspace.Height;
                int flowChrome = flowServices.Padding.Vertical;
                foreach (Control c in flowServices.Controls)
                    flowChrome += c.Height + c.Margin.Vertical;
                int available = client - flowChrome; // المساحة المتبقية للأزرار السفلية

                // The smallest item height is 60% of the base size but at least minSize. With base
                // 56 and minSize 32, round(33.6) gives 34.
                int minItem = Math.Max(minSize, (int)Math.Round(baseSize * 0.6));
                // This is the height of a single column of n items at minItem. For n = 5 with
                // values above: 6 + 5 × (34 + 4) + 4 = 200.
                int oneRowHeight = pad + n * (minItem + gap) + reserve;

                int size, rows, itemH;
                bool collapsed = false;
                // Full size is also used when there are no service buttons or the sidebar has no
                // height.
                if (available >= oneRowHeight || _buttons.Count == 0 || client <= 0)
                {
                    size = baseSize; rows = 1; itemH = minItem;
                }
                else
                {
                    // صف واحد مصغّر إن كفى، وإلا شبكة صفّين
                    int needed = (available - pad - reserve) / n - gap;
                    // needed is the height each item could have in one column. For example,
                    // available 190 with n = 5 gives 180 / 5 − 4 = 32, which passes; available 180
                    // gives 30 and falls through to the grid.
                    if (needed >= minSize)
                    {
                        // The width stays at baseSize; only the height shrinks, to needed, capped
                        // at minItem.
                        size = baseSize; rows = 1; itemH = Math.Min(minItem, needed);
                    }
                    else
                    {
                        rows = 2;
                        // fit is half of the sidebar width after side padding and one gap. With
                        // width 72: (72 − 12 − 4) / 2 = 28, so size becomes max(24, min(56, 28)) =
                        // 28.
                        int fit = (panelSidebar.ClientSize.Width - DpiHelper.S(6) * 2 - gap) / 2;
                        size = Math.Max(DpiHelper.S(24), Math.Min(baseSize, fit));
                        // Height of the two-wide grid in rows of two. For n = 5: 3 rows, so 6 + 3
                        // × (28 + 4) + 4 = 106.
                        int needTwo = pad + ((n + 1) / 2) * (size + gap) + reserve;
                        // حتى صفّان لا يكفيان: تُطوى الأزرار في «المزيد»
                        if (available < needTwo) collapsed = true;
                        itemH = size;
                    }
                }

                // Ensures the More button exists before its visibility is set.
                EnsureMoreButton();
                foreach (Button b in buttons) b.Visible = !collapsed;
                _btnMore.Visible = collapsed;
                if (collapsed)
                {
                    // «المزيد» تصغر بحسب المساحة دون تجاوز الحجم العادي
                    int ms = Math.Max(minSize, Math.Min(baseSize, available - pad - reserve));
                    _btnMore.Size = new Size(ms, ms);
                    _btnMore.Location = new Point(Math.Max(0, (panelSidebar.ClientSize.Width - ms) / 2), pad);
                    ScaleBottomFont(_btnMore, ms, baseSize);
                    OwnerDrawGlyph(_btnMore);
                    UpdateMoreButtonState();
                    // When collapsed, the bottom panel is just tall enough for the More button.
                    panelSidebarBottom.Height = pad + ms + reserve;
                    return;
                }

                // rowCount is n divided by rows, rounded up: 5 buttons two-wide need 3 rows, and
                // one-wide need 5.
                int rowCount = (n + rows - 1) / rows;
                int gridW = rows * size + (rows - 1) * gap;
                // The grid is centred horizontally and clamped at 0 when it is wider than the
                // sidebar.
                int startX = Math.Max(0, (panelSidebar.ClientSize.Width - gridW) / 2);
                for (int i = 0; i < n; i++)
                {
                    int row = i / rows, col = i % rows;
                    buttons[i].Size = new Size(size, itemH);
                    buttons[i].Location = new Point(startX + col * (size + gap), pad + row * (itemH + gap));
                    ScaleBottomFont(buttons[i], size, baseSize);
                    OwnerDrawGlyph(buttons[i]); // الرمز مرسوم يدوياً: لا يتوقف على توفّر الرمز في الخط
                }
                // The panel height follows the laid-out rows, so flowServices gets whatever is
                // left.
                panelSidebarBottom.Height = pad + rowCount * (itemH + gap) + reserve;
            }
            finally { _fittingBottom = false; }
        }

        /// <summary>
        /// ينشئ زر «المزيد» مرة واحدة؛ يظهر حين تُطوى الأزرار السفلية.
        /// </summary>
        private void EnsureMoreButton()
        {
            // Created only once; later calls return immediately and FitSidebarBottom only toggles
            // Visible and resizes it.
            if (_btnMore != null) return;
            _btnMore = new Button
            {
                Cursor = Cursors.Hand,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Symbol", 16f),
                Text = "☰",
                UseVisualStyleBackColor = false,
                Visible = false
            };
            _btnMore.FlatAppearance.BorderSize = 0;
            _btnMore.Click += (s, e) => ShowMoreMenu();
            panelSidebarBottom.Controls.Add(_btnMore);
            UpdateMoreButtonState();
        }

        /// <summary>
        /// لون «المزيد»: كهرماني حين يكون وضع عدم الإزعاج نشطاً، وإلا بلون الشريط.
        /// </summary>
        private void UpdateMoreButtonState()
        {
            // Does nothing before the button exists. EnsureMoreButton calls it again right after
            // creation.
            if (_btnMore == null) return;
            Theme t = ThemeManager.Current;
            bool active = IsFocusActive();
            _btnMore.BackColor = t.SidebarBottomBack;
            // The focus state changes only the foreground colour and the tooltip; the background
            // still follows the theme.
            _btnMore.ForeColor = active ? Color.FromArgb(245, 158, 11) : t.SidebarFore;
            _btnMore.FlatAppearance.MouseOverBackColor = t.HoverBack;
            _btnMore.FlatAppearance.MouseDownBackColor = t.SelectedBack;
            _tip.SetToolTip(_btnMore, active
                ? L.F("المزيد — {0}", FocusStatusText())
                : L.T("المزيد: إضافة خدمة، عدم الإزعاج، النصوص المحفوظة، الثيم، الإعدادات"));
        }

        private void ShowMoreMenu()
        {
            // The items call the same handlers as the bottom buttons, so collapsing keeps their
            // behaviour, lock checks included.
            if (_locked) return;
            ContextMenuStrip menu = new ContextMenuStrip { RightToLeft = L.RightToLeft };
            menu.Items.Add(L.T("➕  إضافة خدمة"), null, (s, e) => btnAdd_Click(btnAdd, EventArgs.Empty));
            // The focus menu and the save-selection step are posted with BeginInvoke so they run
            // after this menu has closed.
            if (btnFocus != null) menu.Items.Add((IsFocusActive() ? "🔕" : "🔔") + "  " + L.T("عدم الإزعاج..."), null, (s, e) => BeginInvoke(new Action(ShowFocusMenu)));
            menu.Items.Add(L.T("📋  حفظ النص المحدد في النصوص المحفوظة"), null, (s, e) => BeginInvoke(new Action(SaveSelectionAsQuickReply)));
            menu.Items.Add(L.T("◐  تبديل الثيم"), null, (s, e) => btnTheme_Click(btnTheme, EventArgs.Empty));
            menu.Items.Add(L.T("⚙  الإعدادات"), null, (s, e) => btnSettings_Click(btnSettings, EventArgs.Empty));
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            TrackMenu(menu);
            menu.Show(_btnMore, _btnMore.Width / 2, _btnMore.Height / 2);
        }
    }
}
