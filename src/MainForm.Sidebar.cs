/*
 * Adds wheel and arrow scrolling to the sidebar's service list, and runs the sign-in gate and the
 * account-switch flow. Scrolling moves the auto-sized service panel inside a fixed host panel by
 * an offset, and every scroll path ends in LayoutServicesScroll, which clamps that offset and
 * shows each arrow only when there is more to see. The gate hides the sidebar and content until
 * the user signs in or skips. AccountService.Changed handlers, hooked once, queue checks on the UI
 * thread. CheckAccountSwitch compares the signed-in account with the last recorded one and may
 * save the old account's services and load the new one's.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Generic;
using TelmeTor.Models;
using TelmeTor.Controls;
using TelmeTor.Forms;
using TelmeTor.Services;

namespace TelmeTor
{
    // الشريط الجانبي: التمرير، بوابة تسجيل الدخول وتبديل الحساب.
    public partial class MainForm
    {
        // يجعل قائمة الخدمات قابلة للتمرير بعجلة الماوس مع أسهم فوق/تحت.
        private void SetupSidebarScroll()
        {
            // Runs only once, because an existing host means the list was already moved and the
            // handlers attached, and a second call would hook them twice.
            if (_servicesHost != null) return;

            _servicesHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty };

            // The host takes the list's old child index because docked controls are laid out in
            // that order, so the sidebar's other docked parts keep their places.
            int idx = panelSidebar.Controls.GetChildIndex(flowServices);
            panelSidebar.Controls.Remove(flowServices);
            panelSidebar.Controls.Add(_servicesHost);
            panelSidebar.Controls.SetChildIndex(_servicesHost, idx);

            // The list is no longer docked or self-scrolling. It grows to its full content height,
            // and scrolling is done by moving its Location upward by the offset.
            flowServices.AutoScroll = false;
            flowServices.Dock = DockStyle.None;
            flowServices.AutoSize = true;
            flowServices.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowServices.Location = Point.Empty;
            _servicesHost.Controls.Add(flowServices);

            // Each arrow moves one button step: -1 scrolls up and 1 scrolls down.
            _scrollUp = MakeScrollArrow("▲", DockStyle.Top, -1);
            _scrollDown = MakeScrollArrow("▼", DockStyle.Bottom, 1);
            _servicesHost.Controls.Add(_scrollUp);
            _servicesHost.Controls.Add(_scrollDown);

            // Layout is recomputed when either the visible area or the list height changes, so the
            // offset stays in range after buttons are added or removed.
            _servicesHost.Resize += (s, e) => LayoutServicesScroll();
            flowServices.SizeChanged += (s, e) => LayoutServicesScroll();
            // The bottom buttons are fitted again whenever the sidebar's height changes.
            panelSidebar.Resize += (s, e) => FitSidebarBottom();
            // Wheel events are caught on the host, the list and both arrows, so the wheel works
            // wherever the pointer sits over the list.
            _servicesHost.MouseWheel += ServicesMouseWheel;
            flowServices.MouseWheel += ServicesMouseWheel;
            LayoutServicesScroll();
        }

        private Label MakeScrollArrow(string text, DockStyle dock, int direction)
        {
            var lbl = new Label
            {
                Text = text,
                Dock = dock,
                Height = DpiHelper.S(16),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Symbol", 8f),
                Cursor = Cursors.Hand,
                Visible = false
            };
            lbl.Click += (s, e) => ScrollServicesBy(direction * ServiceStep());
            lbl.MouseWheel += ServicesMouseWheel;
            return lbl;
        }

        /// <summary>
        /// One step is the height plus the vertical margin of the first child, which is taken as
        /// the size of every row, since the loop returns on its first pass. With no buttons it
        /// falls back to the button size plus eight scaled pixels.
        /// </summary>
        private int ServiceStep()
        {
            foreach (Control c in flowServices.Controls)
            {
                int h = c.Height;
                Padding m = c.Margin;
                return h + m.Vertical;
            }
            return GetButtonSize() + DpiHelper.S(8);
        }

        private void ServicesMouseWheel(object sender, MouseEventArgs e)
        {
            // Marking the event handled keeps the wheel from also reaching a parent control.
            var he = e as HandledMouseEventArgs;
            if (he != null) he.Handled = true;
            // A standard notch is 120, and a positive delta under 120 still moves one step. For
            // example, a Delta of 240 gives 2 notches and lowers the offset by two steps,
            // scrolling up, while a Delta of -120 raises it by one step.
            int notches = e.Delta / 120;
            if (notches == 0) notches = e.Delta > 0 ? 1 : -1;
            ScrollServicesBy(-notches * ServiceStep());
        }

        private void ScrollServicesBy(int delta)
        {
            // The offset may go out of range here, because LayoutServicesScroll clamps it to the
            // content afterward.
            _servicesOffset += delta;
            LayoutServicesScroll();
        }

        private void LayoutServicesScroll()
        {
            if (_servicesHost == null) return;
            Theme t = ThemeManager.Current;
            _servicesHost.BackColor = t.SidebarBack;
            // Keeps the list at least as wide as the host, so the buttons span the sidebar even
            // though the list is auto-sized.
            flowServices.MinimumSize = new Size(_servicesHost.ClientSize.Width, 0);

            int viewport = _servicesHost.ClientSize.Height;
            // The offset is clamped to 0..max. For example, a 500-pixel list in a 300-pixel
            // viewport gives a max of 200, so an offset of 250 becomes 200 and the list sits at y
            // = -200.
            int max = Math.Max(0, flowServices.Height - viewport);
            _servicesOffset = Math.Max(0, Math.Min(_servicesOffset, max));
            flowServices.Location = new Point(0, -_servicesOffset);

            // Arrow colours are reapplied on each layout so they follow the current theme.
            foreach (Label a in new[] { _scrollUp, _scrollDown })
            {
                a.BackColor = t.SidebarBack;
                a.ForeColor = t.SidebarFore;
            }
            // The up arrow shows only when content is hidden above, and the down arrow only when
            // content is hidden below. Bringing both to the front lets them overlay the list.
            _scrollUp.Visible = _servicesOffset > 0;
            _scrollDown.Visible = _servicesOffset < max;
            _scrollUp.BringToFront();
            _scrollDown.BringToFront();
        }

        // يمرّر الشريط حتى يظهر زر الخدمة المطلوبة كاملًا بين السهمين.
        private void EnsureServiceButtonVisible(string serviceId)
        {
            ServiceButton btn;
            if (_servicesHost == null || serviceId == null ||
                !_buttons.TryGetValue(serviceId, out btn)) return;

            // Margins are included so the button is shown together with its spacing.
            int top = btn.Top - btn.Margin.Top;
            int bottom = btn.Bottom + btn.Margin.Bottom;
            int viewport = _servicesHost.ClientSize.Height;
            // This is the same height as the arrows made in MakeScrollArrow, so a button is not
            // left underneath a docked arrow.
            int arrow = DpiHelper.S(16);

            // The up arrow is only shown when the offset is above 0, so its height is only
            // reserved then. For example, with a viewport of 300, an arrow of 16, an offset of 0
            // and a button bottom of 400, 400 is greater than 284, so the offset becomes 116 and
            // the button ends just above the down arrow.
            if (top < _servicesOffset + (_servicesOffset > 0 ? arrow : 0))
                _servicesOffset = Math.Max(0, top - arrow);
            else if (bottom > _servicesOffset + viewport - arrow)
                _servicesOffset = bottom - viewport + arrow;

            LayoutServicesScroll();
        }

        // بوابة تسجيل الدخول: تظهر إن لم يكن هناك حساب مسجّل، ويمكن تخطيها.
        private bool SignInGateVisible => _signInPanel != null && _signInPanel.Visible;

        private void ShowSignInGateIfNeeded()
        {
            // A locked window, or a skip earlier in this form's life, keeps the gate from showing.
            if (IsDisposed || _locked || _signInSkipped) return;
            AccountService.Server = _settings.AccountServer;
            // The two Changed handlers are attached once per form and later calls reuse them.
            // BeginInvoke queues the work on the UI thread, and the catch drops the call if the
            // handle goes away between the check and the queueing.
            if (!_switchHooked)
            {
                _switchHooked = true;
                // عند تغيّر الحساب يُفحص هل تبدّل الحساب.
                AccountService.Changed += () => {
                    if (!IsDisposed && IsHandleCreated)
                    {
                        try { BeginInvoke((Action)CheckAccountSwitch); }
                        catch { }
                    }
                };
                // وتُعرض البوابة من جديد إن سُجّل الخروج.
                AccountService.Changed += () => {
                    if (!IsDisposed && IsHandleCreated)
                    {
                        try { BeginInvoke((Action)ShowGateAfterSignOut); }
                        catch { }
                    }
                };
            }
            // When already signed in, there is no gate, only the account-switch check, which is
            // queued to run after the current message.
            if (AccountService.IsSignedIn)
            {
                BeginInvoke((Action)CheckAccountSwitch);
                return;
            }
            // The panel is made once and reused. A skip sets _signInSkipped, so later calls return
            // at the first check.
            if (_signInPanel == null)
            {
                _signInPanel = new SignInPanel(false) { Visible = false };
                _signInPanel.SkipRequested += (s, e) =>
                {
                    _signInSkipped = true;
                    AppLog.Info("SignIn: skipped");
                    HideSignInGate();
                };
                _signInPanel.SignedIn += (s, e) =>
                {
                    AppLog.Info("SignIn: done");
                    HideSignInGate();
                };
                Controls.Add(_signInPanel);
            }
            // The notice is cleared with null unless the server ended the session.
            _signInPanel.SetNotice(AccountService.SignedOutByServer ? L.T("تم تسجيل خروجك من هذا الجهاز: الحساب حُذف أو أُزيل الجهاز. سجّل الدخول للمتابعة.") : null);
            // يُخفى الشريط والمحتوى ما دامت البوابة ظاهرة.
            panelSidebar.Visible = false;
            panelContent.Visible = false;
            _signInPanel.Visible = true;
            _signInPanel.BringToFront();
            AppLog.Info("SignIn: gate shown");
        }

        // يُظهر البوابة من جديد بعد تسجيل الخروج، ما لم يكن الحساب قيد
        // التحقق أو كانت البوابة ظاهرة فعلًا.
        private void ShowGateAfterSignOut()
        {
            // Changed fires on any account change, so this acts only when no account is signed in,
            // none is being verified and the gate is not already up.
            if (IsDisposed || AccountService.IsSignedIn || AccountService.Busy || SignInGateVisible) return;
            AppLog.Info("SignIn: signed out" + (AccountService.SignedOutByServer ? " by the server" : "") + " → gate");
            ShowSignInGateIfNeeded();
        }

        // تُخفي البوابة وتستعيد العرض العادي.
        private void HideSignInGate()
        {
            if (_signInPanel == null || !_signInPanel.Visible) return;
            _signInPanel.Visible = false;
            if (_locked) return; // القفل استبدل العرض أثناء البوابة
            panelSidebar.Visible = true;
            panelContent.Visible = true;
            // Restoring the normal view runs any queued external command and then queues the check
            // for a different account.
            RunPendingExternalCommand();
            // افحص هل تبدّل الحساب.
            BeginInvoke((Action)CheckAccountSwitch);
        }

        // عند تسجيل الدخول بحساب غير الأخير يُسأل المستخدم هل يحمّل خدمات
        // ذلك الحساب أم يُبقي الخدمات الحالية.
        private void CheckAccountSwitch()
        {
            // _switchDialogOpen blocks re-entry while the modal dialog pumps messages and another
            // queued check arrives.
            if (IsDisposed || _switchDialogOpen || _locked || SignInGateVisible ||
                AccountService.Busy) return;
            AccountInfo acc = AccountService.Current;
            string key = AccountProfiles.Key(acc);
            // A null key means there is no current account to compare.
            if (key == null) return;
            string last = _settings.LastAccountKey;
            if (string.Equals(last, key, StringComparison.OrdinalIgnoreCase)) return;
            // In both of these cases no services are swapped, and only the new key is stored.
            if (string.IsNullOrEmpty(last) || TeamConfigured())
            {
                // أول حساب على الجهاز أو فريق مُعدّ: يُسجَّل الحساب دون سؤال.
                _settings.LastAccountKey = key;
                try { SettingsStore.Save(_settings); } catch { }
                return;
            }
            _switchDialogOpen = true;
            try
            {
                DialogResult r;
                using (var form = new AccountSwitchForm(last, acc.Email ?? key,
                    AccountProfiles.Exists(key)))
                    r = form.ShowDialog(this);
                // Any answer other than Yes keeps the current services but still records the new
                // key, so the question is not asked again for it. If saving the old profile fails,
                // the key stays unchanged and the next check asks again.
                if (r == DialogResult.Yes)
                {
                    if (!SwitchAccountData(last, key)) return; // تعذّر الحفظ — لا شيء تغيّر
                }
                _settings.LastAccountKey = key;
                try { SettingsStore.Save(_settings); } catch { }
                AppLog.Info("Account switch: " + (r == DialogResult.Yes ? "own services" : "kept services"));
            }
            finally { _switchDialogOpen = false; }
        }

        // حفظ خدمات الحساب المغادَر وتحميل خدمات الحساب الجديد، وبناء
        // الشريط من جديد مع تحميل كل صفحاته في الخلفية.
        private bool SwitchAccountData(string oldKey, string newKey)
        {
            try
            {
                // The leaving account's data is cloned so the saved profile shares no objects with
                // the lists that are about to be replaced.
                AccountProfiles.Save(oldKey, new AccountProfileData
                {
                    Services = new List<ServiceItem>(_services.Select(x => x.Clone())),
                    Workspaces = new List<WorkspaceItem>((_settings.Workspaces ?? new List<WorkspaceItem>()).Select(w => w.Clone())),
                    ActiveWorkspaceId = _settings.ActiveWorkspaceId,
                    QuickReplies = new List<QuickReply>((_quickReplies ?? new List<QuickReply>()).Select(q => q.Clone())),
                    KeepServiceIds = _settings.LicenseKeepServiceIds == null
                        ? null : new List<string>(_settings.LicenseKeepServiceIds)
                });
            }
            catch (Exception ex)
            {
                AppLog.Error("SwitchAccountData.Save", ex);
                MessageBox.Show(this, L.F("تعذّر حفظ خدمات الحساب السابق، فلم يتغير شيء:\n{0}", ex.Message),
                    "TelmeTor", MessageBoxButtons.OK, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1, L.MsgOptions);
                return false;
            }

            // A missing profile or a missing service list loads as empty, so that account starts
            // with no services.
            AccountProfileData prof = AccountProfiles.Load(newKey);
            List<ServiceItem> next = ServiceStore.Normalize(
                prof == null || prof.Services == null ? new List<ServiceItem>() : prof.Services);
            var nextIds = new HashSet<string>(next.Select(x => x.Id));
            // أفرغ محتوى كل خدمة غير موجودة في الحساب الجديد — كي لا يبقى
            // محتوى حساب سابق ظاهرًا.
            foreach (string id in new List<string>(_views.Keys))
                if (!nextIds.Contains(id))
                {
                    WebView2 w = _views[id];
                    panelContent.Controls.Remove(w);
                    w.Dispose();
                    _views.Remove(id);
                    OnViewRemoved(id);
                }
            _services = next;
            SaveServices();
            _settings.Workspaces = AppSettings.NormalizeWorkspaces(prof == null ? null : prof.Workspaces);
            _settings.ActiveWorkspaceId = prof == null ? null : prof.ActiveWorkspaceId;
            _settings.LicenseKeepServiceIds = prof == null ? null : prof.KeepServiceIds;
            SaveSettings();
            SetQuickRepliesFromSettings(prof == null || prof.QuickReplies == null
                ? new List<QuickReply>() : prof.QuickReplies);
            // Clearing the active id before rebuilding lets SelectFirstShownIfNeeded choose a
            // service from the new list.
            _activeId = null;
            BuildSidebar();
            UpdateWorkspaceBar();
            SelectFirstShownIfNeeded();
            PreloadAllServices();
            // Only the key's length is logged, not the key itself.
            AppLog.Info("Account switch: saved " + oldKey.Length + "-char account profile, loaded " + next.Count + " services");
            return true;
        }

        // الثيم يُطبَّق على بوابة تسجيل الدخول.
        private void ApplySignInTheme(Theme t)
        {
            if (_signInPanel != null) _signInPanel.ApplyTheme(t);
        }
    }
}
