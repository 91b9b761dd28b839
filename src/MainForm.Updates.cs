using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Services;

namespace TelmeTor
{
    /// <summary>
    /// Updates: the checks of the network folder and the server, the yellow banner, installing
    /// now, when idle in the "Auto" mode, or on exit, and the settings' check and install buttons.
    /// </summary>
    public partial class MainForm : Form
    {
        private const int AutoInstallIdleMinutes = 10;

        private void CreateUpdateBanner()
        {
            _updateBanner = new Panel { Dock = DockStyle.Top, Height = DpiHelper.S(40), Visible = false, RightToLeft = L.RightToLeft };
            _updateLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 12, 0) };
            _btnUpdateNow = new Button { Text = L.T("تحديث الآن"), Dock = DockStyle.Left, Width = DpiHelper.S(120), FlatStyle = FlatStyle.Flat };
            _btnUpdateLater = new Button { Text = L.T("لاحقاً"), Dock = DockStyle.Left, Width = DpiHelper.S(90), FlatStyle = FlatStyle.Flat };
            foreach (var b in new[] { _btnUpdateNow, _btnUpdateLater }) b.FlatAppearance.BorderSize = 0;
            _btnUpdateNow.Click += (s, e) =>
            {
                // A release that needs a manual install opens its download instead.
                if (_stagedVersion == null && _manualRelease != null) OpenExternal(_manualRelease.Url);
                else InstallUpdateNow();
            };
            _btnUpdateLater.Click += (s, e) =>
            {
                _bannerDismissedFor = _stagedVersion;
                if (_manualRelease != null) _manualDismissed = _manualRelease.Version;
                _updateBanner.Visible = false;
            };
            _updateBanner.Controls.Add(_updateLabel);
            _updateBanner.Controls.Add(_btnUpdateLater);
            _updateBanner.Controls.Add(_btnUpdateNow);
            Controls.Add(_updateBanner);

            if (_trayMenu != null)
            {
                _trayUpdateItem = new ToolStripMenuItem("", null, (s, e) => InstallUpdateNow()) { Visible = false };
                var check = new ToolStripMenuItem(L.T("فحص التحديثات الآن"), null, async (s, e) => Info(await CheckForUpdateForSettingsAsync()));
                int at = _trayMenu.Items.Count - 2;   // above the separator before "exit"
                _trayMenu.Items.Insert(at, check);
                _trayMenu.Items.Insert(at, _trayUpdateItem);
            }
        }

        private void ApplyUpdateBannerTheme(Theme t)
        {
            if (_updateBanner == null) return;
            _updateBanner.BackColor = SettingsPalette.TeamBannerBack(t);
            _updateLabel.BackColor = _updateBanner.BackColor;
            _updateLabel.ForeColor = SettingsPalette.TeamBannerFore(t);
            foreach (var b in new[] { _btnUpdateNow, _btnUpdateLater })
            {
                b.BackColor = ThemeManager.MixColors(_updateBanner.BackColor, _updateLabel.ForeColor, 0.18f);
                b.ForeColor = _updateLabel.ForeColor;
            }
        }

        private void StartUpdateChecks()
        {
            Version staged = UpdateManager.GetStagedVersion();
            if (staged != null && staged > UpdateManager.CurrentVersion && !UpdateManager.HasFailed(staged)) OnUpdateStaged(staged);

            // The first check waits until the window is up; a first run installs the newest
            // release before anything else.
            _updateFirstCheck = new System.Windows.Forms.Timer { Interval = 3000 };
            _updateFirstCheck.Tick += async (s, e) =>
            {
                _updateFirstCheck.Stop();
                if (!_settings.FirstRunUpdateDone) await ForcedFirstRunUpdateAsync();
                else await CheckForUpdatesInBackgroundAsync();
            };
            _updateFirstCheck.Start();

            _updateTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            _updateTimer.Tick += async (s, e) => await CheckForUpdatesInBackgroundAsync();
            _updateTimer.Start();

            // "Auto" installs a ready update once the device has been idle for a while.
            _updateIdleTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            _updateIdleTimer.Tick += (s, e) =>
            {
                if (_stagedVersion == null || _locked || !string.Equals(_settings.UpdateMode, "Auto", StringComparison.OrdinalIgnoreCase)) return;
                if (IdleTime() >= TimeSpan.FromMinutes(AutoInstallIdleMinutes)) InstallUpdateNow();
            };
            _updateIdleTimer.Start();
        }

        private static TimeSpan IdleTime()
        {
            try
            {
                var info = new LASTINPUTINFO { cbSize = 8 };
                if (GetLastInputInfo(ref info)) return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException) { }
            return TimeSpan.Zero;
        }

        /// <summary>
        /// The network folder every minute and the server every few hours; only the installed copy
        /// updates itself.
        /// </summary>
        private async Task CheckForUpdatesInBackgroundAsync()
        {
            if (_updateBusy || IsDisposed || !UpdateManager.IsRunningFromInstallDir()) return;
            _updateBusy = true;
            try
            {
                string folder = _settings.SharedFolder;
                bool web = DateTime.Now - _lastWebCheck > TimeSpan.FromHours(6);
                if (web) _lastWebCheck = DateTime.Now;
                Version v = await Task.Run(() =>
                {
                    Version found = string.IsNullOrWhiteSpace(folder) ? null : UpdateManager.CheckAndStage(folder);
                    return found ?? (web ? WebUpdate.CheckAndStage() : null);
                });
                if (v != null && !UpdateManager.HasFailed(v)) OnUpdateStaged(v);
                else if (web && WebUpdate.LastManual != null) ShowManualUpdate(WebUpdate.LastManual);
            }
            catch (Exception ex) { AppLog.Error("UpdateCheck", ex); }
            finally { _updateBusy = false; }
        }

        private void OnUpdateStaged(Version v)
        {
            _stagedVersion = v;
            string text = L.F("التحديث {0} جاهز للتثبيت", WebUpdate.VersionText(v));
            _updateStatus = text;
            if (_trayUpdateItem != null) { _trayUpdateItem.Text = text; _trayUpdateItem.Visible = true; }
            if (_updateBanner == null || Equals(_bannerDismissedFor, v)) return;
            _updateLabel.Text = text;
            _btnUpdateNow.Text = L.T("تحديث الآن");
            _updateBanner.Visible = true; _updateBanner.BringToFront(); panelContent.BringToFront();
        }

        /// <summary>Hands the ready update to the updater, which restarts the program into it.</summary>
        private void InstallUpdateNow()
        {
            Version v = _stagedVersion;
            if (v == null) return;
            SaveWindowPlacement();
            if (!UpdateManager.LaunchUpdater(true, "--updated"))
            {
                ShowUpdateFailed(v);
                return;
            }
            // Already handed over: exiting must not start the updater a second time.
            _stagedVersion = null;
            ExitApp();
        }

        private void InstallStagedUpdateOnExit()
        {
            if (_stagedVersion != null && !UpdateManager.HasFailed(_stagedVersion))
                UpdateManager.LaunchUpdater(false, null);
        }

        /// <summary>The settings' "check now": the server, then the network folder; the text to show.</summary>
        private async Task<string> CheckForUpdateForSettingsAsync()
        {
            string folder = _settings.SharedFolder;
            _lastWebCheck = DateTime.Now;
            Version v = await Task.Run(() => WebUpdate.CheckAndStage()
                ?? (string.IsNullOrWhiteSpace(folder) ? null : UpdateManager.CheckAndStage(folder)));
            if (v != null)
            {
                OnUpdateStaged(v);
                return L.F("التحديث {0} جاهز للتثبيت", WebUpdate.VersionText(v));
            }
            if (WebUpdate.LastManual != null)
            {
                ShowManualUpdate(WebUpdate.LastManual);
                return L.F("الإصدار {0} يحتاج تثبيتاً يدوياً من الموقع.", WebUpdate.LastManual.Version);
            }
            if (WebUpdate.LastError != null) return L.F("تعذّر فحص التحديثات: {0}", WebUpdate.LastError);
            return L.F("لا يوجد تحديث. الإصدار الحالي: {0}", WebUpdate.VersionText(UpdateManager.CurrentVersion));
        }

        /// <summary>The ready update's version for the settings' install button, or null.</summary>
        private string StagedUpdateForSettings()
        {
            return _stagedVersion == null ? null : WebUpdate.VersionText(_stagedVersion);
        }
    }
}
