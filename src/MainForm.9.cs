/*
 * Backs the main window's update prompts, saved window position, one-time tips, tray status entry,
 * recovery-code unlock, keyboard shortcuts forwarded from web pages, and two scripts injected into
 * WhatsApp Web views. Update state lives in shared fields: the update methods write
 * _stagedVersion, _manualRelease and _updateStatus, and BuildStatusText reads them when the tray
 * menu opens. Settings changes are saved straight away through SaveSettings or SettingsStore.Save.
 * Pages send messages back as WebMessageReceived strings starting with "asphub:", and each handler
 * here ignores strings it does not match. The injected scripts keep their state in window globals,
 * so injecting one again flips its flag instead of starting a second loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using TelmeTor.Models;
using TelmeTor.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;

namespace TelmeTor

{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs a modal check-and-stage on first start and makes the user install any version it
        /// finds before going on. The dialog's Shown handler fills v. Only the button sets install,
        /// so the code after ShowDialog decides between installing, staging, showing a
        /// manual-download banner, or doing nothing from those two captured values.
        /// </summary>
        private async Task ForcedFirstRunUpdateAsync()
        {
            // _updateBusy guards against a second update run starting while this one owns the
            // dialog. It is cleared after ShowDialog returns, so an exception thrown before then
            // would leave it set.
            if (IsDisposed || _updateBusy) return;
            _updateBusy = true;
            _lastWebCheck = DateTime.Now;

            Version v = null;
            bool install = false;
            bool allowClose = false;
            // The dialog has no control box, so the user cannot close it from the title bar. The
            // FormClosing handler below also cancels user closes until allowClose is set.
            using (var dlg = new Form {
                Text = "TelmeTor", FormBorderStyle = FormBorderStyle.FixedDialog,
                ControlBox = false, MaximizeBox = false, MinimizeBox = false,
                ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
                RightToLeft = L.RightToLeft, RightToLeftLayout = L.RightToLeft == RightToLeft.Yes,
                Font = new Font("Segoe UI", 10f), ClientSize = new Size(DpiHelper.S(460), DpiHelper.S(160))
            }) {
                var lbl = new Label {
                    Dock = DockStyle.Top, Height = DpiHelper.S(80),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Padding = new Padding(DpiHelper.S(12)),
                    Text = L.T("جارٍ تنزيل آخر إصدار من TelmeTor…")
                };
                var bar = new ProgressBar {
                    Dock = DockStyle.Top, Height = DpiHelper.S(16),
                    Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30
                };
                var btn = new Button { Dock = DockStyle.Bottom, Height = DpiHelper.S(40), Text = L.T("تحديث الآن"), Enabled = false };
                dlg.Controls.Add(btn); dlg.Controls.Add(bar); dlg.Controls.Add(lbl);
                // Only this click sets install, so a dialog that closes itself because nothing is
                // ready leaves install false, and the code after ShowDialog skips
                // InstallUpdateNow.
                btn.Click += delegate { install = true; allowClose = true; dlg.Close(); };
                // Cancels only user-initiated closes. Closes from code with allowClose set, or
                // closes for another CloseReason such as Windows shutting down, still go through.
                dlg.FormClosing += delegate(object s, FormClosingEventArgs e) {
                    if (!allowClose && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
                };
                // The check starts on Shown rather than before ShowDialog, so the marquee dialog
                // is already visible while CheckAndStage runs on a worker thread. The await
                // resumes on the UI thread, so the controls can be touched directly.
                dlg.Shown += async delegate {
                    try { v = await Task.Run(() => WebUpdate.CheckAndStage()); }
                    catch (Exception ex) { AppLog.Error("FirstRunUpdate", ex); v = null; }
                    // A version that UpdateManager records as having failed before is not offered
                    // again here. The dialog closes, and v stays non-null, so the code below
                    // passes it to OnUpdateStaged instead.
                    if (v != null && !UpdateManager.HasFailed(v)) {
                        bar.Style = ProgressBarStyle.Continuous; bar.Value = 100;
                        lbl.Text = L.F("الإصدار {0} جاهز. يجب تثبيته قبل استعمال البرنامج، ويستغرق ثوانٍ.", WebUpdate.VersionText(v));
                        btn.Enabled = true; btn.Focus();
                        AppLog.Info("FirstRunUpdate: " + v + " ready");
                    } else { allowClose = true; dlg.Close(); }
                };
                dlg.ShowDialog(this);
            }
            // Reached only after ShowDialog returns, that is, after the button click or after the
            // Shown handler closed the dialog.
            _updateBusy = false;

            // Sets FirstRunUpdateDone and saves before InstallUpdateNow, so the forced check does
            // not run again on the next start once installation has begun.
            if (v != null && install) {
                _settings.FirstRunUpdateDone = true; SaveSettings();
                _stagedVersion = v;
                InstallUpdateNow();
                return;
            }
            // A staged version the user did not install (the previously failed case) goes to the
            // normal staged-update path. With no version, a release that can only be installed by
            // hand, if the web check recorded one, gets the manual banner.
            if (v != null) OnUpdateStaged(v);
            else if (WebUpdate.LastManual != null) ShowManualUpdate(WebUpdate.LastManual);

            // The done flag hangs only on LastError. A check that succeeded but found a version
            // which was not installed still counts as done.
            if (WebUpdate.LastError == null) {
                // حتى إذا لا إصدار أحدث يُثبّت للأبد — يعمل مرة واحدة
                _settings.FirstRunUpdateDone = true; SaveSettings();
                AppLog.Info("FirstRunUpdate: done (no newer version)");
            } else {
                // موقع/شبكة لم يردا: يُعاد الفحص عند التشغيل التالي
                AppLog.Info("FirstRunUpdate: skipped (" + WebUpdate.LastError + ") — retry next start");
            }
        }

        /// <summary>
        /// Records the release and status text even when the banner is not shown, so the tray
        /// status line still reports it.
        /// </summary>
        private void ShowManualUpdate(ReleaseInfo r)
        {
            _manualRelease = r;
            _updateStatus = L.F("الإصدار {0} يحتاج تثبيتاً يدوياً من الموقع.", r.Version);
            // A staged version, including one set by ShowUpdateFailed, takes precedence: its
            // banner is left in place and this one is not shown.
            if (_updateBanner == null || _stagedVersion != null) return;
            // A release whose version matches _manualDismissed is not offered again. A newer
            // version has a different string, so it shows the banner again.
            if (_manualDismissed == r.Version) return;
            _updateLabel.Text = L.F("يتوفر الإصدار {0} من TelmeTor، ويحتاج تثبيتاً يدوياً. اضغط «تنزيل النسخة» ثم فك الضغط وشغّل TelmeTor.exe.", r.Version);
            _btnUpdateNow.Text = L.T("تنزيل النسخة");
            // BringToFront on the banner and then on panelContent sets the docking z-order, so the
            // banner takes its top strip and the content fills what is left.
            _updateBanner.Visible = true; _updateBanner.BringToFront(); panelContent.BringToFront();
        }

        /// <summary>
        /// Stores v as the staged version so the banner button now reads as a retry. Because
        /// _stagedVersion is set, ShowManualUpdate will skip its own banner.
        /// </summary>
        private void ShowUpdateFailed(Version v)
        {
            _stagedVersion = v;
            _updateStatus = L.F("تعذّر تثبيت التحديث {0}", v.ToString(3));
            // Without the banner, only the status text is updated. The tray item is updated only
            // when the banner exists.
            if (_updateBanner == null) return;
            _updateLabel.Text = L.F("تعذّر تثبيت التحديث {0}. أغلق البرامج الأخرى أو أعد تشغيل الجهاز ثم حاول مجدداً. التفاصيل في سجل الأخطاء.", v.ToString(3));
            _btnUpdateNow.Text = L.T("حاول مجدداً");
            _updateBanner.Visible = true; _updateBanner.BringToFront(); panelContent.BringToFront();
            if (_trayUpdateItem != null) { _trayUpdateItem.Text = L.F("إعادة محاولة التحديث {0}", v.ToString(3)); _trayUpdateItem.Visible = true; }
        }

    /// <summary>
    /// Shows an information box owned by this form, using L.MsgOptions so right-to-left layout
    /// follows the current language.
    /// </summary>
    private void Info(string message)
            => MessageBox.Show(this, message, "TelmeTor", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, L.MsgOptions);

        /// <summary>
        /// Applies the saved bounds only if they are at least 300 by 200 and overlap some screen's
        /// working area by more than 100 pixels in width. For example, a 1000-wide window saved at
        /// X = -950 next to a screen starting at 0 overlaps by only 50 pixels, so the default
        /// position is kept.
        /// </summary>
        private void RestoreWindowPlacement()
        {
            if (_settings.WindowW < 300 || _settings.WindowH < 200) return;
            var rect = new Rectangle(_settings.WindowX, _settings.WindowY, _settings.WindowW, _settings.WindowH);
            bool onScreen = Screen.AllScreens.Any(s =>
                s.WorkingArea.IntersectsWith(rect) && Rectangle.Intersect(s.WorkingArea, rect).Width > 100);
            if (!onScreen) return;       // شاشة تغيرت: ابقَ على الموضع الافتراضي
            // StartPosition must be Manual, or the form would ignore the Bounds set here and place
            // itself.
            StartPosition = FormStartPosition.Manual;
            Bounds = rect;
            // Restores Normal bounds first and then maximizes, so un-maximizing later returns to
            // the saved rectangle.
            if (_settings.WindowMaximized) WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// Saves the normal-state rectangle. RestoreBounds is used when the form is maximized or
        /// minimized, so a maximized window still records the size it un-maximizes to.
        /// </summary>
        private void SaveWindowPlacement()
        {
            try {
                if (WindowState == FormWindowState.Minimized) {
                    // عند التصغير: احفظ موضع الاستعادة السابق
                    if (RestoreBounds.Width <= 0) return;
                }
                var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                // Applies the same 300 by 200 minimum that RestoreWindowPlacement checks, so a
                // degenerate rectangle is never stored. Any exception in the save is swallowed.
                if (b.Width < 300 || b.Height < 200) return;
                _settings.WindowX = b.X; _settings.WindowY = b.Y;
                _settings.WindowW = b.Width; _settings.WindowH = b.Height;
                // Minimized counts as not maximized here, so a window minimized from a maximized
                // state is saved as normal.
                _settings.WindowMaximized = WindowState == FormWindowState.Maximized;
                SettingsStore.Save(_settings);
            } catch { }
        }

        // ===== فهم البرنامج: شريط الإشعار وبانرات التلميح =====

        private bool TipWasShown(string key)
            => _settings.TipsShown != null && _settings.TipsShown.Contains(key);
        /// <summary>
        /// Creates the list when it is null and never adds a duplicate key. The save runs even when
        /// the key was already present.
        /// </summary>
        private void MarkTipShown(string key)
        {
            if (_settings.TipsShown == null) _settings.TipsShown = new List<string>();
            if (!_settings.TipsShown.Contains(key)) _settings.TipsShown.Add(key);
            try { SettingsStore.Save(_settings); } catch { }   // حالة عرض واحدة: احفظ فوراً
        }

        /// <summary>
        /// The balloon appears only while the tray icon is visible, and it is marked as shown at
        /// once, so it never repeats even if the user did not see it.
        /// </summary>
        private void ShowTrayHintOnce()
        {
            if (TipWasShown("tray-hint") || _tray == null || !_tray.Visible) return;
            _tray.ShowBalloonTip(8000, L.T("TelmeTor ما زال يعمل"),
                L.T("TelmeTor في شريط المهام بجانب الساعة، والرسائل والإشعارات تستمر بالوصول. للخروج نهائياً: الزر اليمين على الأيقونة ← خروج."),
                ToolTipIcon.Info);
            MarkTipShown("tray-hint");
        }

        /// <summary>
        /// Builds the hidden tip strip once. ShowTipOnce fills its text and colors later, and the
        /// button marks whichever key _tipKey holds at click time.
        /// </summary>
        private void CreateTipBanner()
        {
            _tipBanner = new Panel {
                Dock = DockStyle.Top, Height = DpiHelper.S(40), Visible = false,
                RightToLeft = L.RightToLeft
            };
            _tipLabel = new Label {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 12, 0)
            };
            var ok = new Button {
                Text = L.T("فهمت"), Dock = DockStyle.Left, Width = DpiHelper.S(90), FlatStyle = FlatStyle.Flat
            };
            ok.FlatAppearance.BorderSize = 0;
            // The tip is marked as shown only when the user clicks the button. A banner hidden any
            // other way lets the same tip appear on a later run.
            ok.Click += delegate {
                _tipBanner.Visible = false;
                if (_tipKey != null) MarkTipShown(_tipKey);
            };
            _tipBanner.Controls.Add(_tipLabel);
            _tipBanner.Controls.Add(ok);
            Controls.Add(_tipBanner);
        }

        /// <summary>يعرض التلميح مرة واحدة.</summary>
        private void ShowTipOnce(string key, string text)
        {
            // Only one tip shows at a time. A call made while another tip is visible is dropped
            // without marking its key, so that tip can still show later.
            if (_tipBanner == null || _tipBanner.Visible || TipWasShown(key)) return;
            _tipKey = key;
            _tipLabel.Text = text;
            var th = ThemeManager.Current;
            _tipBanner.BackColor = th.IsDark ? Color.FromArgb(30, 58, 138) : Color.FromArgb(219, 234, 254);
            _tipLabel.BackColor = _tipBanner.BackColor;
            _tipLabel.ForeColor = th.IsDark ? Color.White : Color.FromArgb(30, 58, 138);
            // Colors are applied on each show because the theme can change between tips. The loop
            // recolors only the Button child, which is the acknowledge button.
            foreach (Control c in _tipBanner.Controls) {
                if (c is Button) { c.BackColor = th.IsDark ? Color.FromArgb(37, 99, 235) : Color.FromArgb(191, 219, 254); c.ForeColor = _tipLabel.ForeColor; }
            }
            _tipBanner.Visible = true; _tipBanner.BringToFront(); panelContent.BringToFront();
        }

        // ===== حالة المزامنة وأعلى قائمة الـTray =====

        private void AddTrayStatusItem()
        {
            // Inserts a disabled status line and a separator at the top of the existing tray menu,
            // so this must run after _trayMenu is built.
            if (_trayMenu == null) return;
            _trayStatusItem = new ToolStripMenuItem("") { Enabled = false };
            _trayMenu.Items.Insert(0, _trayStatusItem);
            _trayMenu.Items.Insert(1, new ToolStripSeparator());
            // The text is rebuilt every time the menu opens, so it reflects the latest update and
            // sync status. Line breaks become "  |  " because a menu item shows a single line.
            _trayMenu.Opening += delegate(object s, CancelEventArgs e) {
                _trayStatusItem.Text = BuildStatusText().Replace("\n", "  |  ");
            };
        }

        /// <summary>
        /// Only stores the text. Nothing repaints, and the next tray menu opening picks it up
        /// through BuildStatusText.
        /// </summary>
        private void SetSyncStatus(string text) => _syncStatus = text;

        private static string AppTitle
        {
            // Build metadata after '+' is dropped, for example "1.4.2+abc" becomes "TelmeTor 1.4.2".
            // An empty version gives plain "TelmeTor".
            get { var v = Application.ProductVersion ?? ""; int i = v.IndexOf('+'); if (i >= 0) v = v.Substring(0, i); return string.IsNullOrEmpty(v) ? "TelmeTor" : ("TelmeTor " + v); }
        }

        /// <summary>
        /// Joins the version, any update status, and, when a team is configured, the sync status,
        /// one per line. Before the first sync the sync line reads as not started.
        /// </summary>
        private string BuildStatusText()
        {
            var lines = new List<string>();
            lines.Add(L.F("الإصدار {0}", Application.ProductVersion));
            if (!string.IsNullOrEmpty(_updateStatus)) lines.Add(_updateStatus);
            if (TeamConfigured())
                lines.Add(string.IsNullOrEmpty(_syncStatus) ? L.T("المزامنة: لم تبدأ بعد") : _syncStatus);
            return string.Join("\n", lines);
        }

        // ===== استرداد القفل بدون تقنية =====

        private void TryRecoveryUnlock()
        {
            // With no recovery hash stored, no code can be checked, so the message gives the path
            // of the settings file, whose deletion resets the settings.
            if (string.IsNullOrEmpty(_settings.RecoveryHash))
            {
                Info(L.F("لا يوجد رمز استرداد لهذا الجهاز.\n" +
                         "لإلغاء القفل: أغلق TelmeTor من Tray، ثم احذف ملف الإعدادات:\n{0}\n" +
                         "(الخدمات والجلسات لا تتأثر، تعود الإعدادات للافتراضي فقط).", SettingsStore.SettingsFile));
                return;
            }
            string code = Forms.SettingsForm.Prompt(this, L.T("رمز الاسترداد"), L.T("أدخل رمز الاسترداد (مثل K7QD-9MXP):"), "");
            if (string.IsNullOrWhiteSpace(code)) return;
            // The entered code is normalized before hashing, so the form the user types and the
            // stored hash must agree on NormalizeRecoveryCode's format.
            if (!PasswordHelper.Verify(PasswordHelper.NormalizeRecoveryCode(code),
                                       _settings.RecoveryHash, _settings.RecoverySalt))
            { _lockPanel.ShowError(L.T("رمز الاسترداد غير صحيح")); return; }

            // تحقق الرمز: أوقف القفل كلياً
            _settings.LockEnabled = false;
            // Clears the password and the recovery material together with LockEnabled, so no stale
            // hash can later re-enable a lock that has no known password.
            _settings.PasswordHash = null; _settings.PasswordSalt = null;
            _settings.RecoveryHash = null; _settings.RecoverySalt = null;
            // Saves before Unlock so the disabled lock persists even if later steps fail.
            // MarkTeamDirty marks the change for team sync.
            SaveSettings(); MarkTeamDirty(); UpdateTray(); Unlock();
            Info(L.T("تم فتح البرنامج وإيقاف القفل.\nلتعيين كلمة مرور جديدة: الإعدادات ← الأمان."));
        }


/// <summary>
/// KeyForwardJs is registered for every future document in this view. Its messages carry the key
/// name after the "asphub:key:" prefix, which HandleForwardedKey then maps.
/// </summary>
private async Task AttachKeyForwarding(WebView2 view)
        {
            // A failed registration is ignored, and the message handler is still attached.
            try { await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(KeyForwardJs); } catch { }
            view.CoreWebView2.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
            {
                string m = null;
                // TryGetWebMessageAsString can throw for a message that is not a string. In that
                // case m stays null and the message is ignored.
                try { m = e.TryGetWebMessageAsString(); } catch { }
                if (m == null || !m.StartsWith("asphub:key:")) return;
                HandleForwardedKey(m.Substring("asphub:key:".Length));
            };
        }

        /// <summary>
        /// Maps a forwarded key name onto the same Keys value a native key press would produce,
        /// then passes it to HandleStageShortcut unless the app is locked.
        /// </summary>
        private void HandleForwardedKey(string key)
        {
            Keys k;
            switch (key)
            {
                case "Ctrl+Tab": k = Keys.Control | Keys.Tab; break;
                case "Ctrl+Shift+Tab": k = Keys.Control | Keys.Shift | Keys.Tab; break;
                case "Ctrl+Shift+K": k = Keys.Control | Keys.Shift | Keys.K; break;
                case "Ctrl+Shift+S": k = Keys.Control | Keys.Shift | Keys.S; break;
                // Ctrl+L locks directly and returns, so it never reaches HandleStageShortcut. It
                // does nothing when no lock is configured or the app is already locked.
                case "Ctrl+L":
                    if (IsLockConfigured() && !_locked) LockNow();
                    return;
                default:
                    int n;
                    // Accepts only "Ctrl+1" to "Ctrl+9". "Ctrl+0", "Ctrl+10" and "Ctrl+x" all
                    // return without action.
                    if (!key.StartsWith("Ctrl+") || !int.TryParse(key.Substring(5), out n) || n < 1 || n > 9) return;
                    // Relies on Keys.D1 to Keys.D9 being consecutive. For example, "Ctrl+3" gives
                    // n = 3, which is D1 + 2 = D3, combined with Control.
                    k = Keys.Control | (Keys)((int)Keys.D1 + (n - 1));
                    break;
            }
            if (!_locked) HandleStageShortcut(k);
        }


        // ===== تحديث تلقائي لواتساب عند ظهور بانر إصدار جديد =====
        //
        // بعد فترة خمول يبحث عن زر التحديث بنصه (عدة لغات) داخل عنصر يحتوي نصه إشارة
        // إلى تحديث/إصدار جديد، ولا يضغطه داخل المحادثة أو قائمة الدردشات أو مربع الكتابة،
        // ولا إذا كان في مربع الكتابة نص.
        private static string WaAutoRefreshJs(bool enabled)
        {
            // The enabled flag is written to window.__asphubAR before the started guard, so
            // injecting the script again into a live page changes only the flag. IDLE_MS is 300000
            // ms, which is five minutes without mouse, key, wheel or touch input. The 30-second
            // timer then clicks only a leaf element whose whole text matches a LABELS entry, that
            // lies outside #main, #pane-side and the footer, and that has a HINTS word within
            // seven ancestors. It resets the idle clock after each click, so clicks are at least
            // five minutes apart.
            return @"(function(){
if (window.top !== window) return;
window.__asphubAR = " + (enabled ? "true" : "false") + @";
if (window.__asphubARStarted) return; window.__asphubARStarted = true;
var IDLE_MS = " + 300000.ToString() + @";
var last = Date.now();
['mousedown','mousemove','keydown','wheel','touchstart'].forEach(function(t){
  document.addEventListener(t, function(){ last = Date.now(); }, true);
});
// نص زر التحديث، ونص البانر الذي يدل على إصدار جديد (عدة لغات)
var LABELS = ['refresh','reload','تحديث','إعادة التحميل','vernieuwen','opnieuw laden','aktualisieren','actualiser','actualizar','yenile'];
var HINTS = ['update','version','الإصدار','إصدار','versie','bijwerken','versión','sürüm','mise à jour'];
function composerHasText(){
  var eds = document.querySelectorAll('footer [contenteditable=""true""]');
  for (var i = 0; i < eds.length; i++) if ((eds[i].innerText || eds[i].textContent || '').trim().length > 0) return true; // 2026-11-10: textContent احتياطاً
  return false;
}
function findRefresh(){
  var side = document.getElementById('pane-side');
  var root = side && side.parentElement ? side.parentElement : document.body;
  var nodes = root.querySelectorAll('span,div,button,a');
  for (var i = 0; i < nodes.length; i++){
    var el = nodes[i];
    if (el.children.length > 0) continue;
    var txt = (el.textContent || '').trim().toLowerCase();
    if (!txt || LABELS.indexOf(txt) < 0) continue;
    if (el.closest('#main') || el.closest('#pane-side') || el.closest('footer')) continue;
    var box = el, ok = false;
    for (var k = 0; k < 7 && box; k++, box = box.parentElement){
      var t = (box.textContent || '').toLowerCase();
      for (var h = 0; h < HINTS.length; h++) if (t.indexOf(HINTS[h]) >= 0) { ok = true; break; }
      if (ok) break;
    }
    if (!ok) continue;
    return el.closest('[role=""button""],button,a') || el;
  }
  return null;
}
setInterval(function(){
  try {
    if (!window.__asphubAR) return;
    if (Date.now() - last < IDLE_MS) return;
    if (composerHasText()) return;
    var btn = findRefresh();
    if (!btn) return;
    last = Date.now();
    try { window.chrome.webview.postMessage('asphub:autorefresh'); } catch(x) {}
    btn.click();
  } catch(e) {}
}, 30000);
})();";
        }

        /// <summary>
        /// Delegates to AppSettings.EffectiveWaAutoRefresh, which turns the stored settings into
        /// the effective on/off value.
        /// </summary>
        private bool IsWaAutoRefreshEnabled()
            => AppSettings.EffectiveWaAutoRefresh(_settings);

        /// <summary>
        /// Registers the auto-refresh script only for WhatsApp services and records its script id
        /// under svc.Id, so ApplyWaAutoRefreshToAllViews can later swap it.
        /// </summary>
        private async Task AttachWaAutoRefresh(WebView2 view, ServiceItem svc)
        {
            if (view == null || view.CoreWebView2 == null || svc == null) return;
            if (!svc.IsWhatsApp()) return;
            try {
                string id = await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    WaAutoRefreshJs(IsWaAutoRefreshEnabled()));
                _waAutoRefreshScriptIds[svc.Id] = id;
                // The name is copied now, so the log line keeps the name the service had when the
                // handler was attached.
                string name = svc.Name;
                view.CoreWebView2.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e) {
                    string m = null;
                    try { m = e.TryGetWebMessageAsString(); } catch { }
                    if (m == "asphub:autorefresh")
                        AppLog.Info("WhatsApp auto-refresh (new version banner): " + name);
                };
            } catch (Exception ex) { AppLog.Error("AttachWaAutoRefresh", ex); }
        }

        /// <summary>
        /// يطبق الخيار الجديد (أو إيقافه) على جميع حسابات واتساب المشغّلة حالياً،
        /// بدون الحاجة إلى إعادة تشغيل.
        /// </summary>
        private async void ApplyWaAutoRefreshToAllViews()
        {
            // Builds the script once with the current setting and reuses it for every view.
            bool enabled = IsWaAutoRefreshEnabled();
            string js = WaAutoRefreshJs(enabled);
            // Iterates over a copy because each await lets other UI code run and possibly change
            // _views during the loop.
            foreach (KeyValuePair<string, WebView2> kv in new List<KeyValuePair<string, WebView2>>(_views))
            {
                WebView2 view = kv.Value;
                string oldId;
                if (view == null || view.IsDisposed || view.CoreWebView2 == null) continue;
                // Views with no recorded script id never got the auto-refresh script, so they are
                // skipped. This leaves non-WhatsApp views untouched.
                if (!_waAutoRefreshScriptIds.TryGetValue(kv.Key, out oldId)) continue;
                try {
                    // Removes the old registration before adding the new one, so future documents
                    // get only one copy.
                    view.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(oldId);
                    _waAutoRefreshScriptIds[kv.Key] = await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(js);
                    // The registered script affects only documents loaded later, so the flag is
                    // also set directly in the page already loaded.
                    await view.CoreWebView2.ExecuteScriptAsync("window.__asphubAR=" + (enabled ? "true" : "false") + ";");
                } catch { /* لا نُعطّل المجموعة كاملة */ }
            }
        }
        // ===== إخفاء بانر الترويج لتطبيق ويندوز في واتساب =====

        // يوقف السكربت القديم (بالنص) ويُظهر ما أخفاه، ثم يخفي زر الترويج الصغير ذا
        // أيقونة واتساب في العمود الأيسر فقط (لا داخل المحادثة أو قائمة الدردشات).
        private static string WaHideBannerJs(bool enabled)
        {
            // First sets __asphubHB to false and calls __asphubHBScan, which makes any running
            // scan from WaHideBannerJsOld unhide its elements. It then clears the
            // data-asphub-hidden marks itself. The HB2 loop hides only a role=button holding the
            // wa-square-icon that lies outside the chat and inside #side's parent. That button
            // must be at most 120 px tall and at most half the window wide. The loop re-checks 400
            // ms after DOM changes and every 5 s, and it reports the first element it hides, with
            // its text and position.
            return @"(function(){
if (window.top !== window) return;
window.__asphubHB = false; // يوقف الفحص القديم (بالنص) ويُظهر ما أخفاه
try { if (window.__asphubHBScan) window.__asphubHBScan(); } catch(e) {}
var old = document.querySelectorAll('[data-asphub-hidden]');
for (var o = 0; o < old.length; o++){ old[o].style.removeProperty('display'); old[o].removeAttribute('data-asphub-hidden'); }
window.__asphubHB2 = " + (enabled ? "true" : "false") + @";
if (window.__asphubHB2Started) { try { window.__asphubHB2Scan(); } catch(e) {} return; }
window.__asphubHB2Started = true;
var MARK = 'data-asphub-hb2';
var logged = false;
function small(el){
  try { var r = el.getBoundingClientRect(); return r.height <= 120 && r.width <= window.innerWidth * 0.5; } catch(e) { return false; }
}
function inChat(el){ return !!(el.closest('#main') || el.closest('[data-testid=""conversation-panel-wrapper""]') || el.closest('footer')); }
function unhideAll(){
  var h = document.querySelectorAll('[' + MARK + ']');
  for (var i = 0; i < h.length; i++){ h[i].style.removeProperty('display'); h[i].removeAttribute(MARK); }
}
function heal(){
  var h = document.querySelectorAll('[' + MARK + ']');
  for (var i = 0; i < h.length; i++){
    var el = h[i];
    if (inChat(el) || el.querySelector('#main,#pane-side,[role=""grid""],footer,[contenteditable]')){
      el.style.removeProperty('display'); el.removeAttribute(MARK);
    }
  }
}
function scan(){
  if (!document.body) return;
  if (!window.__asphubHB2){ unhideAll(); return; }
  heal();
  var icons = document.querySelectorAll('[data-testid=""wa-square-icon""]');
  for (var j = 0; j < icons.length; j++){
    var ic = icons[j];
    if (inChat(ic)) continue;
    var side = document.getElementById('side');
    if (side && !side.parentElement.contains(ic)) continue; // العمود الأيسر فقط
    var b = ic.closest('[role=""button""]');
    if (!b || b.hasAttribute(MARK) || inChat(b)) continue;
    if (b.querySelector('#pane-side,[role=""grid""],[contenteditable]')) continue;
    if (!small(b)) continue;
    b.setAttribute(MARK, '1');
    b.style.setProperty('display', 'none', 'important');
    if (!logged){
      logged = true;
      var r = b.getBoundingClientRect();
      try { window.chrome.webview.postMessage('asphub:hidebanner|' + (b.textContent || '').trim().substring(0, 60) + '|' + Math.round(r.left) + ',' + Math.round(r.top) + ' ' + Math.round(r.width) + 'x' + Math.round(r.height)); } catch(x) {}
    }
  }
}
window.__asphubHB2Scan = scan;
var timer = null;
function later(){ if (timer) return; timer = setTimeout(function(){ timer = null; try { scan(); } catch(e) {} }, 400); }
function start(){
  try { new MutationObserver(later).observe(document.body, { childList: true, subtree: true }); } catch(e) {}
  later();
  setInterval(function(){ try { scan(); } catch(e) {} }, 5000);
}
if (document.body) start(); else document.addEventListener('DOMContentLoaded', start);
})();";
        }

        /// <summary>
        /// Hides short elements whose text mentions Windows together with WhatsApp (8 to 160
        /// characters), climbing at most eight parents. The climb stops before reaching a container
        /// with the chat list, chat or composer, more than 300 characters of text, or a size over
        /// 140 px tall or 60% of the window wide. heal unhides any marked element that later grows
        /// into such a container. Injecting it again with false unhides everything it marked.
        /// </summary>
        private static string WaHideBannerJsOld(bool enabled)
        {
            return @"(function(){
if (window.top !== window) return;
window.__asphubHB = " + (enabled ? "true" : "false") + @";
if (window.__asphubHBStarted) { try { window.__asphubHBScan(); } catch(e) {} return; }
window.__asphubHBStarted = true;
var MARK = 'data-asphub-hidden';
// نص الرسالة يحتوي Windows + WhatsApp/واتساب، مثل: Get WhatsApp for Windows / Download WhatsApp for Windows
function isPromo(t){
  t = (t || '').toLowerCase();
  if (t.length < 8 || t.length > 160) return false;
  if (t.indexOf('windows') < 0) return false;
  return t.indexOf('whatsapp') >= 0 || t.indexOf('واتساب') >= 0 || t.indexOf('واتس اب') >= 0;
}
function excluded(el){
  return !!(el.closest('#main') || el.closest('footer') || el.closest('[contenteditable]') || el.closest('[role=""grid""]') ||
            el.closest('[role=""listitem""]') || el.closest('[role=""row""]') || el.closest('[role=""gridcell""]'));
}
function bigContainer(el){
  return el === document.body || el === document.documentElement || el.id === 'app' ||
         !!(el.querySelector && el.querySelector('#pane-side,#main,footer,[contenteditable],[role=""grid""],[role=""listitem""],[role=""row""]'));
}
// 2026-11-16: عنصر كبير (مثل صفحة الترحيب في الجزء الأيمن) لا يُخفى أبداً — فقط الشريط الصغير
function tooLarge(el){
  try {
    var r = el.getBoundingClientRect();
    return r.height > 140 || r.width > window.innerWidth * 0.6;
  } catch(e) { return true; }
}
function bannerOf(el){
  // نصعد من النص إلى أكبر عنصر صغير يحتوي الرسالة وزرها (نص قصير، ولا يحتوي قائمة الدردشات أو المحادثة)
  var box = el, best = el;
  for (var k = 0; k < 8 && box && box.parentElement; k++){
    var p = box.parentElement;
    if (bigContainer(p)) break;
    if ((p.textContent || '').length > 300) break;
    if (tooLarge(p)) break; // 2026-11-16
    best = p; box = p;
  }
  return best;
}
// 2026-11-16: إصلاح ذاتي: عنصر مخفي صار يحتوي محادثة أو مربع كتابة أو قائمة ← يُظهَر فوراً
function heal(){
  var hidden = document.querySelectorAll('[' + MARK + ']');
  for (var i = 0; i < hidden.length; i++){
    var h = hidden[i];
    if (bigContainer(h) || (h.textContent || '').length > 300){ h.style.removeProperty('display'); h.removeAttribute(MARK); }
  }
}
function scan(){
  if (!document.body) return;
  if (!window.__asphubHB){
    var hidden = document.querySelectorAll('[' + MARK + ']');
    for (var i = 0; i < hidden.length; i++){ hidden[i].style.removeProperty('display'); hidden[i].removeAttribute(MARK); }
    return;
  }
  heal(); // 2026-11-16
  var nodes = document.querySelectorAll('span,div,a,button,p,h1,h2,h3');
  for (var j = 0; j < nodes.length; j++){
    var el = nodes[j];
    if (el.hasAttribute(MARK) || el.closest('[' + MARK + ']')) continue;
    if (el.children.length > 3) continue;
    if (!isPromo(el.textContent)) continue;
    if (excluded(el) || bigContainer(el)) continue;
    if (tooLarge(el)) continue; // 2026-11-16
    var b = bannerOf(el);
    if (!b || bigContainer(b) || tooLarge(b)) continue; // 2026-11-16: tooLarge
    b.setAttribute(MARK, '1');
    b.style.setProperty('display', 'none', 'important');
    try { window.chrome.webview.postMessage('asphub:hidebanner'); } catch(x) {}
  }
}
window.__asphubHBScan = scan;
var timer = null;
function later(){ if (timer) return; timer = setTimeout(function(){ timer = null; try { scan(); } catch(e) {} }, 400); }
function start(){
  try { new MutationObserver(later).observe(document.body, { childList: true, subtree: true }); } catch(e) {}
  later();
  setInterval(function(){ try { scan(); } catch(e) {} }, 5000);
}
if (document.body) start(); else document.addEventListener('DOMContentLoaded', start);
})();";
        }

        /// <summary>
        /// Delegates to AppSettings.EffectiveWaHideBanner, which turns the stored settings into the
        /// effective on/off value for the banner-hiding script.
        /// </summary>
        private bool IsWaHideBannerEnabled()
            => AppSettings.EffectiveWaHideBanner(_settings);
    }
}
