/*
 * Pulls a shared team configuration into this form. Incoming services, workspaces, settings and
 * quick replies are merged with device-only entries and with this device's per-service
 * preferences, then handed to ApplySettingsResult while _applyingRemote is set.
 * MergeOfflineChanges runs ahead of that pull when known IDs exist: it re-adds local items the
 * team never had and flags a pending push. PrepareTeamBanner must run before the settings are
 * replaced, because it diffs the incoming file against the current state. ShowPreparedTeamBanner
 * then reports the changes and offers to pull or ignore device-specific settings that sync did not
 * apply. The rest builds a custom title bar that shows the signed-in account.
 */
using TelmeTor.Models;
using TelmeTor.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelmeTor
{
    public partial class MainForm : Form
    {
        void ApplyTeamFile(TeamFile file)
        {
            // Each remote service is cloned and takes its list index as Order. When a local
            // service has the same Id, this device's icon, zoom, mute, badge, total and custom
            // script choices are copied over, so a pull keeps them. A null remote list counts as
            // empty.
            List<ServiceItem> services = (file.Services ?? new List<ServiceItem>())
                .Select((remote, i) =>
                {
                    ServiceItem s = remote.Clone();
                    ServiceItem local = _services.FirstOrDefault(x => x.Id == remote.Id);
                    if (local != null)
                    {
                        s.IconPath = local.IconPath;
                        s.CustomIcon = local.CustomIcon;
                        s.Zoom = local.Zoom;
                        s.MuteNotifications = local.MuteNotifications;
                        s.MuteSound = local.MuteSound;
                        s.MuteUntilTicks = local.MuteUntilTicks;
                        s.HideBadge = local.HideBadge;
                        s.ExcludeFromTotal = local.ExcludeFromTotal;
                        s.CustomJs = local.CustomJs;
                    }
                    s.Order = i;
                    return s;
                })
                .ToList();
            // Device-only services missing from the team list are appended after the remote ones,
            // in their local order, so a pull does not drop them.
            var remoteIds = new HashSet<string>(services.Select(x => x.Id));
            services.AddRange(_services.Where(x => x.LocalOnly && !remoteIds.Contains(x.Id))
                .OrderBy(x => x.Order)
                .Select(x => x.Clone()));
            services = ServiceStore.Normalize(services);
            // Order is rewritten to the final index after Normalize, so positions run from 0
            // without gaps. For example, three entries get 0, 1 and 2.
            for (int i = 0; i < services.Count; i++) services[i].Order = i;
            // لا تلمس القائمة المحلية إن كانت خدمات الفريق غير مفعّلة.
            if (!_settings.SyncsTeam("services"))
                services = _services.Select(x => x.Clone()).ToList();

            // All changes go to a clone, so _settings keeps its current values until
            // ApplySettingsResult. PrepareTeamBanner relies on that, because it compares the
            // remote file against _settings.
            var newSet = _settings.Clone();
            newSet.Workspaces = AppSettings.NormalizeWorkspaces((file.Workspaces ?? new List<WorkspaceItem>())
                .Select(w => w == null ? null : w.Clone())
                .ToList());
            // أقسام الفريق لا تحذف أقسام هذا الجهاز الخاصة (LocalOnly).
            var remoteWsIdsPull = new HashSet<string>(newSet.Workspaces.Select(w => w.Id));
            newSet.Workspaces.AddRange((_settings.Workspaces ?? new List<WorkspaceItem>())
                .Where(w => w != null && w.LocalOnly && !remoteWsIdsPull.Contains(w.Id))
                .Select(w => w.Clone()));

            // An active workspace that is gone from the merged list is cleared to null. The
            // NoWorkspaceId sentinel is exempt because it never appears in the list.
            if (newSet.ActiveWorkspaceId != NoWorkspaceId &&
                !newSet.Workspaces.Any(w => w.Id == newSet.ActiveWorkspaceId))
                newSet.ActiveWorkspaceId = null;
            // With workspace sync off, the merge above is discarded and the local list and active
            // selection are kept.
            if (!_settings.SyncsTeam("workspaces"))
            {
                newSet.Workspaces = _settings.Workspaces.Select(w => w.Clone()).ToList();
                newSet.ActiveWorkspaceId = _settings.ActiveWorkspaceId;
            }
            // This must run before newSet replaces _settings. On the first pull it also sets
            // _settings.TeamSeen, which is why the next line copies TeamSeen after it rather than
            // relying on the earlier clone.
            PrepareTeamBanner(file);
            newSet.TeamSeen = _settings.TeamSeen;
            if (file.Settings != null)
                file.Settings.ApplyTo(newSet, _settings.TeamSyncItems);
            // Known IDs are built from the file's own lists. When the file carries no quick
            // replies, the local shared replies stand in, so their IDs also count as known.
            // MergeOfflineChanges later uses these IDs to tell items created offline from items
            // deleted on the server.
            newSet.TeamKnownIds = TeamSync.KnownIdsV2(
                file.Services, file.Workspaces, file.QuickReplies ?? TeamSync.StripLocalReplies(_quickReplies));
            newSet.TeamRevision = file.Revision;
            newSet.TeamWriteId = file.WriteId;
            // The flag makes OnTeamSettingsMaybeChanged ignore changes caused by this pull. The
            // finally block clears it even if applying throws.
            _applyingRemote = true;
            try
            {
                ApplySettingsResult(newSet, services);
                // ردود جاهزة: فقط عند تفعيلها على هذا الجهاز.
                if (_settings.SyncsTeam("replies"))
                    ApplyTeamQuickReplies(file.QuickReplies);
            }
            finally { _applyingRemote = false; }
            // Taken after the apply, so the stored fingerprint reflects the pulled state.
            _lastTeamFingerprint = LocalFingerprint();
            AppLog.Info("Team pulled rev " + file.Revision + " from " + file.UpdatedBy);
            ShowPreparedTeamBanner();
        }

        void MergeOfflineChanges(TeamFile file)
        {
            List<string> known = _settings.TeamKnownIds;
            // Without known IDs there is no record of what the team had. Local extras then cannot
            // be told apart from server deletions, so the file is applied as received.
            if (known == null) { ApplyTeamFile(file); return; }
            var knownSet = new HashSet<string>(known);
            var remoteServices = (file.Services ?? new List<ServiceItem>())
                .Where(x => x != null).ToList();
            var remoteWorkspaces = (file.Workspaces ?? new List<WorkspaceItem>())
                .Where(x => x != null).ToList();
            var remoteSvcIds = new HashSet<string>(remoteServices.Select(x => x.Id));
            var remoteWsIds = new HashSet<string>(remoteWorkspaces.Select(x => x.Id));
            // أقسام محلية لم يعرفها الفريق بعد؛
            // فقط إن لم يحملها السجل أصلاً (لا تُعاد بعد حذفها عن الخادم).
            var extraWorkspaces = (_settings.Workspaces ?? new List<WorkspaceItem>())
                .Where(w => w != null && !w.LocalOnly && !remoteWsIds.Contains(w.Id) && !knownSet.Contains("w:" + w.Id))
                .Select(w => w.Clone()).ToList();
            // A local service is re-added only if it is shared, absent from the server, and its
            // "s:"-prefixed Id is not known. For example, service "abc" created offline has no
            // "s:abc" entry and is appended. If "s:abc" is known, the server deleted it, and it
            // stays dropped.
            var extraServices = _services.OrderBy(x => x.Order)
                .Where(s => !s.LocalOnly && !remoteSvcIds.Contains(s.Id) && !knownSet.Contains("s:" + s.Id))
                .Select(s => s.Clone()).ToList();
            List<QuickReply> mergedReplies;
            int extraReplies = 0;
            // With no remote replies, all local shared replies are kept and extraReplies stays 0.
            if (file.QuickReplies == null)
            {
                mergedReplies = TeamSync.StripLocalReplies(_quickReplies);
            }
            else
            {
                // Remote replies come first, followed by local shared replies that are neither on
                // the server nor known under their "q:" prefix.
                var remote = file.QuickReplies.Where(x => x != null).ToList();
                var remoteReplyIds = new HashSet<string>(remote.Select(x => x.Id));
                var extra = TeamSync.StripLocalReplies(_quickReplies)
                    .Where(r => !remoteReplyIds.Contains(r.Id) && !knownSet.Contains("q:" + r.Id)).ToList();
                extraReplies = extra.Count;
                mergedReplies = remote.Concat(extra).ToList();
            }
            // The merged file keeps the server's revision and write id, so applying it records the
            // server revision while the content includes the local extras.
            var merged = new TeamFile
            {
                Revision = file.Revision,
                UpdatedAt = file.UpdatedAt,
                UpdatedBy = file.UpdatedBy,
                WriteId = file.WriteId,
                Services = remoteServices.Concat(extraServices).ToList(),
                Workspaces = remoteWorkspaces.Concat(extraWorkspaces).ToList(),
                Settings = file.Settings,
                QuickReplies = mergedReplies
            };
            AppLog.Info("Team merge after offline: +" + extraServices.Count + " services, +" + extraWorkspaces.Count +
                " workspaces, +" + extraReplies + " quick replies");
            ApplyTeamFile(merged);
            // This overwrites the known IDs that ApplyTeamFile derived from the merged file with
            // those from the server's lists alone, so the locally added extras are not recorded as
            // known to the team.
            _settings.TeamKnownIds = TeamSync.KnownIdsV2(remoteServices, remoteWorkspaces, file.QuickReplies ?? new List<QuickReply>());
            // The flag is saved to disk. A failed save is swallowed, leaving the flag set only in
            // memory.
            _settings.TeamPendingPush = true;
            try { SettingsStore.Save(_settings); } catch { }
        }

        /// <summary>
        /// This runs only when the team key actually changes. It is skipped during a remote apply
        /// or before the push timer exists. Revision, known IDs and the pending push are reset, so
        /// the new team starts without the old team's history. After a 1.5 second delay, a forced
        /// pull follows if a team is configured.
        /// </summary>
        async void OnTeamSettingsMaybeChanged()
        {
            if (_applyingRemote || _teamPushTimer == null) return;
            string key = CurrentTeamKey();
            if (key == _teamKey) return;
            _teamKey = key;
            _settings.TeamRevision = 0;
            // A null known-ID list makes the next MergeOfflineChanges apply the file as is.
            _settings.TeamKnownIds = null;
            _settings.TeamPendingPush = false;
            SettingsStore.Save(_settings);
            if (!TeamConfigured()) return;
            await System.Threading.Tasks.Task.Delay(1500);
            await PullTeamAsync(true);
        }

        /// <summary>
        /// Synced items whose remote value differs from the current one become applied labels. An
        /// unsynced item becomes pending only if its remote value also differs from the last value
        /// seen, so values already dismissed are not offered again. On the first pull TeamSeen is
        /// initialized from the remote settings, and nothing is marked pending.
        /// </summary>
        void PrepareTeamBanner(TeamFile file)
        {
            try
            {
                _teamAppliedLabels = new List<string>();
                var remote = file == null ? null : file.Settings;
                var before = TeamSettings.From(_settings);
                if (remote != null)
                {
                    bool firstSeen = _settings.TeamSeen == null;
                    if (firstSeen) _settings.TeamSeen = remote.Clone();
                    var seen = _settings.TeamSeen;
                    var pending = new List<string>();
                    foreach (var item in TeamItemLabels)
                    {
                        string val = TeamSettings.ValueOf(remote, item.Key);
                        // A null remote value means the file does not carry that item, so it is
                        // skipped.
                        if (val == null || val == TeamSettings.ValueOf(before, item.Key)) continue;
                        if (_settings.SyncsTeam(item.Key)) _teamAppliedLabels.Add(L.T(item.Value));
                        else if (!firstSeen && val != TeamSettings.ValueOf(seen, item.Key))
                            pending.Add(item.Key);
                    }
                    // When nothing is pending, any earlier _pendingTeam and _pendingTeamItems are
                    // left as they were.
                    if (pending.Count > 0) { _pendingTeam = remote.Clone(); _pendingTeamItems = pending; }
                }
                if (_settings.SyncsTeam("services"))
                {
                    // The comparison is by signature, so a change to any Id, name, URL, workspace
                    // assignment or to the order of items adds the label. Device-only services are
                    // excluded from the local side.
                    string rSig = ListSig(file.Services);
                    string lSig = ListSig(_services.Where(s => !s.LocalOnly));
                    // مقارنة على الخدمات المشتركة فقط
                    if (rSig != lSig) _teamAppliedLabels.Add(L.T("الخدمات"));
                }
                if (_settings.SyncsTeam("workspaces"))
                {
                    string rSig = WsSig(file.Workspaces);
                    string lSig = WsSig((_settings.Workspaces ?? new List<WorkspaceItem>()).Where(w => w != null && !w.LocalOnly));
                    if (rSig != lSig) _teamAppliedLabels.Add(L.T("الأقسام"));
                }
            }
            catch (Exception ex) { AppLog.Error("PrepareTeamBanner", ex); }
        }

        /// <summary>
        /// Each entry becomes Id~Name~Url~workspace ids. For example, Id "a", Name "Mail", Url "u"
        /// in workspaces w1 and w2 gives "a~Mail~u~w1,w2". Entries are joined with "|", null
        /// entries are skipped, and a null list yields an empty string.
        /// </summary>
        static string ListSig(IEnumerable<ServiceItem> list)
        {
            return string.Join("|", (list ?? Array.Empty<ServiceItem>()).Where(s => s != null)
                .Select(s => s.Id + "~" + s.Name + "~" + s.Url + "~" + string.Join(",", s.AllWorkspaceIds())));
        }

        /// <summary>
        /// Like ListSig, but only Id and Name are included, so other workspace fields do not count
        /// as changes.
        /// </summary>
        static string WsSig(IEnumerable<WorkspaceItem> list)
        {
            return string.Join("|", (list ?? Array.Empty<WorkspaceItem>()).Where(w => w != null)
                .Select(w => w.Id + "~" + w.Name));
        }

        void ShowPreparedTeamBanner()
        {
            // Nothing is shown when there is neither an applied change nor a pending item.
            if (_teamAppliedLabels.Count == 0 && _pendingTeamItems.Count == 0) return;
            EnsureTeamBanner();
            var parts = new List<string>();
            if (_teamAppliedLabels.Count > 0)
                parts.Add(L.F("تم تحديث إعدادات الفريق: {0}", string.Join(L.T("، "), _teamAppliedLabels.Distinct().ToArray())));
            if (_pendingTeamItems.Count > 0)
                parts.Add(L.F("الفريق غيّر إعدادات خاصة بهذا الجهاز: {0}",
                    string.Join(L.T("، "), _pendingTeamItems.Select(k => L.T(TeamItemLabels.First(x => x.Key == k).Value)).ToArray())));
            _teamBannerLabel.Text = string.Join("   •   ", parts);
            // Pending items get Pull and Ignore buttons. A plain notice gets only OK.
            bool hasPending = _pendingTeamItems.Count > 0;
            _btnTeamPull.Visible = hasPending;
            _btnTeamIgnore.Visible = hasPending;
            _btnTeamOk.Visible = !hasPending;
            ApplyTeamBannerTheme(ThemeManager.Current);
            _teamBanner.Visible = true;
            // Z-order decides docking order in WinForms. panelContent is brought to the front
            // after the banner so it is laid out in the space the banner leaves.
            _teamBanner.BringToFront();
            panelContent.BringToFront();
            // Applied labels are cleared once shown. Pending items stay until they are pulled or
            // ignored.
            _teamAppliedLabels.Clear();
        }

        /// <summary>
        /// The banner is built once and reused.
        /// </summary>
        void EnsureTeamBanner()
        {
            if (_teamBanner != null) return;
            _teamBanner = new Panel { Dock = DockStyle.Top, Height = DpiHelper.S(40), Visible = false, RightToLeft = L.RightToLeft };
            _teamBannerLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 12, 0), AutoEllipsis = true };
            _btnTeamPull = new Button { Text = L.T("سحب الكل"), Dock = DockStyle.Left, Width = DpiHelper.S(120), FlatStyle = FlatStyle.Flat };
            _btnTeamIgnore = new Button { Text = L.T("تجاهل"), Dock = DockStyle.Left, Width = DpiHelper.S(90), FlatStyle = FlatStyle.Flat };
            _btnTeamOk = new Button { Text = L.T("حسناً"), Dock = DockStyle.Left, Width = DpiHelper.S(90), FlatStyle = FlatStyle.Flat };
            foreach (var b in new[] { _btnTeamPull, _btnTeamIgnore, _btnTeamOk }) b.FlatAppearance.BorderSize = 0;
            _btnTeamPull.Click += (s, e) => PullPendingTeamSettings();
            // Ignore stores the pending remote settings as seen, so the same values are not
            // offered again.
            _btnTeamIgnore.Click += (s, e) => { MarkTeamSeen(); _teamBanner.Visible = false; };
            _btnTeamOk.Click += (s, e) => { _teamBanner.Visible = false; };
            // The Fill-docked label is added first, which puts it at the front of the z-order. It
            // therefore docks last and takes the space the Left-docked buttons leave.
            _teamBanner.Controls.Add(_teamBannerLabel);
            _teamBanner.Controls.Add(_btnTeamOk);
            _teamBanner.Controls.Add(_btnTeamIgnore);
            _teamBanner.Controls.Add(_btnTeamPull);
            Controls.Add(_teamBanner);
        }

        void ApplyTeamBannerTheme(Theme t)
        {
            // This does nothing until the banner exists. EnsureTeamBanner must have run first.
            if (_teamBanner == null || t == null) return;
            _teamBanner.BackColor = t.IsDark ? Color.FromArgb(76, 29, 149) : Color.FromArgb(237, 233, 254);
            _teamBannerLabel.ForeColor = t.IsDark ? Color.White : Color.FromArgb(76, 29, 149);
            _teamBannerLabel.BackColor = _teamBanner.BackColor;
            foreach (var b in new[] { _btnTeamPull, _btnTeamIgnore, _btnTeamOk })
            {
                b.BackColor = t.IsDark ? Color.FromArgb(91, 33, 182) : Color.FromArgb(221, 214, 254);
                b.ForeColor = _teamBannerLabel.ForeColor;
            }
        }

        /// <summary>
        /// Only the pending items are applied, onto a clone, together with an unchanged copy of the
        /// services. The pending snapshot becomes the new TeamSeen. Pending state is cleared and
        /// the banner hidden even if applying fails.
        /// </summary>
        void PullPendingTeamSettings()
        {
            try
            {
                if (_pendingTeam != null && _pendingTeamItems.Count > 0)
                {
                    var newSet = _settings.Clone();
                    _pendingTeam.ApplyTo(newSet, _pendingTeamItems);
                    newSet.TeamSeen = _pendingTeam.Clone();
                    ApplySettingsResult(newSet, _services.Select(x => x.Clone()).ToList());
                }
            }
            catch (Exception ex) { AppLog.Error("PullPendingTeamSettings", ex); }
            _pendingTeam = null; _pendingTeamItems = new List<string>();
            _teamBanner.Visible = false;
        }

        void MarkTeamSeen()
        {
            // Settings are saved only when there is a pending snapshot to record.
            if (_pendingTeam != null) { _settings.TeamSeen = _pendingTeam.Clone(); SaveSettings(); }
            _pendingTeam = null;
            _pendingTeamItems = new List<string>();
        }

        void SetupTitleBar()
        {
            // The system title bar is kept when the custom one is disabled, or when the DWM query
            // returns a nonzero result or throws.
            if (!UseCustomTitleBar) return;
            try
            {
                // بدون DWM composite يبقى شريط عنوان النظام العادي.
                if (DwmIsCompositionEnabled(out bool on) != 0 || !on) return;
            }
            catch { return; }

            _titleBar = new TelmeTor.Controls.TitleBar { PassToWindow = true };
            _titleBar.MinimizeClicked      += (s, e) => WindowState = FormWindowState.Minimized;
            _titleBar.MaximizeClicked      += (s, e) => ToggleMaximize();
            _titleBar.CloseClicked         += (s, e) => Close();
            _titleBar.AccountClicked       += (s, e) => OnTitleBarAccountClicked();

            Controls.Add(_titleBar);
            EnsureDockOrder();
            // عند كل تغيير في الفروع: إذا انزاح التايتلبار عن القمة أعده
            ControlAdded += (s, e) => { if (!ReferenceEquals(e.Control, _titleBar)) EnsureDockOrder(); };
            Layout += (s, e) => EnsureDockOrder();
            TextChanged += (s, e) => UpdateTitleBarText();
            Resize += (s, e) => { if (_titleBar != null) _titleBar.Maximized = WindowState == FormWindowState.Maximized; };
            Activated += (s, e) => { if (_titleBar != null) _titleBar.WindowActive = true; };
            Deactivate += (s, e) => { if (_titleBar != null) _titleBar.WindowActive = false; };
            _titleBar.ApplyTheme(ThemeManager.Current);
            UpdateTitleBarText();

            AccountService.Changed += OnAccountChangedForTitleBar;
            UpdateTitleBarAccount();
            // The refresh is not awaited. Any result reaches the title bar through the Changed
            // event.
            AccountService.RefreshAsync(false);

            _customFrame = true;
            // Refreshing the frame needs a window handle, so it waits for HandleCreated if the
            // handle is not yet there.
            if (IsHandleCreated) RefreshFrame();
            else HandleCreated += (s, e) => RefreshFrame();
        }

        void OnAccountChangedForTitleBar()
        {
            // BeginInvoke needs a live handle and runs the update on the UI thread. Exceptions
            // from closing races are swallowed.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke((Action)UpdateTitleBarAccount); } catch { }
        }

        void UpdateTitleBarAccount()
        {
            if (_titleBar == null) return;
            AccountService.Server = _settings.AccountServer;
            AccountInfo a = AccountService.Current;
            // With no account, the avatar, initial and tooltip are passed as null.
            if (a == null)
            {
                _titleBar.SetAccount(true, false, null, null, null);
                return;
            }
            // The name falls back to the trimmed email. The tooltip adds the email on a second
            // line only when it differs from the name. For example, Name "team lead" with no email
            // gives initial "T" and tooltip "team lead". An empty name gives "?".
            string name = string.IsNullOrWhiteSpace(a.Name) ? (a.Email ?? "").Trim() : a.Name.Trim();
            string tip = name + (string.IsNullOrWhiteSpace(a.Email) || a.Email == name ? "" : "\n" + a.Email);
            _titleBar.SetAccount(true, true, AccountService.LoadAvatar(),
                name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?", tip);
        }
    }
}
