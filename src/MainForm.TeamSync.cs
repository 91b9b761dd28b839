/*
 * Keeps services, workspaces, chosen settings and quick replies in step with a team file in a
 * shared folder. Local edits call MarkTeamDirty, which restarts a three-second push timer.
 * PushTeamAsync snapshots local data on the UI thread, writes it on a background thread and stores
 * the new revision. A sixty-second timer and one early timer call PullTeamAsync, which uses
 * revisions and write ids to decide whether to push pending changes, apply the remote file or do
 * nothing. _teamBusy keeps a pull from starting during a push or pull, and TeamPendingPush is
 * saved so unsent changes survive a restart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using TelmeTor.Controls;
using TelmeTor.Forms;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor
{
    // مزامنة الفريق عبر مجلد مشترك: تُرسَل التغييرات المحلية بعد مهلة قصيرة،
    // ويُفحص ملف الفريق دوريًا لتطبيق تغييرات الأعضاء الآخرين.
    public partial class MainForm
    {
        /// <summary>
        /// Team sync is on only when it is enabled and the folder and team name resolve to a path.
        /// </summary>
        private bool TeamConfigured()
        {
            return _settings.TeamEnabled.GetValueOrDefault() &&
                TeamSync.TeamPath(_settings.SharedFolder, _settings.TeamName) != null;
        }

        private string CurrentTeamKey()
        {
            // An empty string means there is no team path.
            return TeamSync.TeamPath(_settings.SharedFolder, _settings.TeamName) ?? "";
        }

        // بصمة الأقسام المشمولة بالمزامنة — تغيّرها يعني وجود ما يُرسَل.
        private string LocalFingerprint()
        {
            // Sections that are not synced are passed as empty or null, so edits to them never
            // change the fingerprint or trigger a push.
            return TeamSync.Fingerprint(
                _settings.SyncsTeam("services") ? _services : new List<ServiceItem>(),
                _settings.SyncsTeam("workspaces") ? _settings.Workspaces : new List<WorkspaceItem>(),
                _settings.SyncsAnyTeamSetting() ? TeamSettings.From(_settings, null, _settings.TeamSyncItems) : null,
                _settings.SyncsTeam("replies") ? _quickReplies : null);
        }

        private void MarkTeamPending()
        {
            // The flag is saved only when it flips, so repeated edits do not rewrite the settings
            // each time.
            if (_settings.TeamPendingPush) return;
            _settings.TeamPendingPush = true;
            try { SettingsStore.Save(_settings); } catch { }
        }

        private void StartTeamSync()
        {
            _teamKey = CurrentTeamKey();
            _lastTeamFingerprint = LocalFingerprint();

            // This is a one-shot debounce: the tick stops the timer before pushing, and
            // MarkTeamDirty restarts it.
            _teamPushTimer = new Timer { Interval = 3000 };
            _teamPushTimer.Tick += async (s, e) =>
            {
                _teamPushTimer.Stop();
                await PushTeamAsync(false);
            };

            _teamPullTimer = new Timer { Interval = 60000 };
            _teamPullTimer.Tick += async (s, e) => await PullTeamAsync(false);
            _teamPullTimer.Start();

            if (TeamConfigured())
            {
                // فحص أول بعد بدء التشغيل بقليل.
                var t = new Timer { Interval = 3000 };
                t.Tick += async (s, e) =>
                {
                    t.Stop();
                    t.Dispose();
                    // A revision of 0 means this machine has never synced, so the first pull runs
                    // as a join.
                    await PullTeamAsync(_settings.TeamRevision == 0);
                };
                t.Start();
            }
        }

        private void MarkTeamDirty()
        {
            // Changes made while a remote file is being applied are ignored so they are not pushed
            // back.
            if (_applyingRemote || _teamPushTimer == null || !TeamConfigured()) return;
            MarkTeamPending();
            _teamPushTimer.Stop();
            _teamPushTimer.Start();
        }

        private async Task PushTeamAsync(bool force)
        {
            if (!TeamConfigured()) return;
            // When a pull or push is running, this push is rescheduled rather than dropped.
            if (_teamBusy)
            {
                MarkTeamDirty();
                return;
            }
            string fp = LocalFingerprint();
            // Nothing has changed since the last push. The pending flag is cleared only after a
            // pull has succeeded at least once.
            if (!force && fp == _lastTeamFingerprint)
            {
                if (_teamPulledOnce && _settings.TeamPendingPush)
                {
                    _settings.TeamPendingPush = false;
                    try { SettingsStore.Save(_settings); } catch { }
                }
                return;
            }

            string path = CurrentTeamKey();
            // Local data is cloned on the UI thread before the background write, so that thread
            // never reads the live lists.
            List<ServiceItem> services = _services.Select(x => x.Clone()).ToList();
            List<WorkspaceItem> workspaces = _settings.Workspaces.Select(w => w.Clone()).ToList();
            TeamSettings.From(_settings);
            List<QuickReply> replies = (_quickReplies ?? new List<QuickReply>()).Select(r => r.Clone()).ToList();
            // The last known revision goes to WriteV4 along with the data.
            long known = _settings.TeamRevision;

            _teamBusy = true;
            try
            {
                var items = new List<string>(_settings.TeamSyncItems ?? new List<string>());
                AppSettings mine = _settings.Clone();
                TeamFile written = await Task.Run(() =>
                {
                    // الأقسام غير المشمولة تُبقى كما هي في ملف الفريق.
                    TeamFile current = TeamSync.Read(path);
                    // A file that stays locked reads as null, and the push then waits for the next try.
                    if (current == null && System.IO.File.Exists(path)) throw new System.IO.IOException("ملف الفريق مستخدم من جهاز آخر");
                    // Services and workspaces fall back to local data when the file lacks them.
                    // Replies not synced go as null, and the file keeps its own.
                    List<ServiceItem> outServices = items.Contains("services") || current == null || current.Services == null
                        ? services : current.Services;
                    List<WorkspaceItem> outWorkspaces = items.Contains("workspaces") || current == null || current.Workspaces == null
                        ? workspaces : current.Workspaces;
                    // Settings are written only if at least one settings item is synced, and they
                    // are merged with the file's current settings.
                    TeamSettings outSettings = AppSettings.SettingsTeamSyncItems.Any(items.Contains)
                        ? TeamSettings.From(mine, current == null ? null : current.Settings, items) : null;
                    List<QuickReply> outReplies = items.Contains("replies") ? replies : null;
                    return TeamSync.WriteV4(path, known, outServices, outWorkspaces, outSettings, outReplies);
                });

                // Any failure, including a locked file or a failed settings save, lands in the
                // catch and marks the changes pending for a later try.
                long rev = written.Revision;
                _settings.TeamRevision = rev;
                _settings.TeamWriteId = written.WriteId;
                _settings.TeamPendingPush = false;
                _settings.TeamKnownIds = TeamSync.KnownIdsV2(written.Services, written.Workspaces,
                    written.QuickReplies ?? new List<QuickReply>());
                SettingsStore.Save(_settings);
                // The fingerprint taken before the write is stored, so edits made during the write
                // still count as changes.
                _lastTeamFingerprint = fp;
                AppLog.Info("Team pushed rev " + rev);
                SetSyncStatus(L.F("المزامنة: أُرسلت التغييرات {0} (مراجعة {1})", DateTime.Now.ToString("HH:mm"), rev));
            }
            catch (Exception ex)
            {
                AppLog.Error("TeamPush", ex);
                MarkTeamPending();
                SetSyncStatus(L.F("المزامنة: تعذّر الوصول إلى مجلد الشبكة {0}", DateTime.Now.ToString("HH:mm")) +
                    L.T(" — تغييرات بانتظار الإرسال"));
            }
            finally
            {
                _teamBusy = false;
            }
        }

        private async Task PullTeamAsync(bool joining)
        {
            if (!TeamConfigured() || _teamBusy || _locked) return;
            // لا يُطبَّق شيء أثناء فتح نافذة أخرى.
            if (Application.OpenForms.Count > 1) return;

            string path = CurrentTeamKey();
            TeamFile file = null;
            _teamBusy = true;
            bool readFailed = false;
            try
            {
                file = await Task.Run(() => TeamSync.Read(path));
            }
            catch (Exception ex)
            {
                AppLog.Error("TeamPull", ex);
                readFailed = true;
            }
            finally
            {
                _teamBusy = false;
            }

            // Only a read that did not throw counts as a first pull, and that is what lets
            // PushTeamAsync clear the pending flag.
            if (!readFailed) _teamPulledOnce = true;

            if (readFailed)
                SetSyncStatus(L.F("المزامنة: تعذّر الوصول إلى مجلد الشبكة {0}", DateTime.Now.ToString("HH:mm")) +
                    (_settings.TeamPendingPush ? L.T(" — تغييرات بانتظار الإرسال") : ""));
            else if (file != null)
                SetSyncStatus(L.F("المزامنة: متصلة — آخر فحص {0} (مراجعة {1} من {2})",
                    DateTime.Now.ToString("HH:mm"), file.Revision, file.UpdatedBy));

            // A null file covers both a failed read and a missing team file. A join, a machine
            // that has never synced, or pending changes force a push that writes the file.
            if (file == null)
            {
                if (joining || _settings.TeamRevision == 0 || _settings.TeamPendingPush)
                    await PushTeamAsync(true);
                return;
            }

            // Unchanged means the same revision and, when the file has a write id, the same id as
            // the last write from here. For example, a file at revision 7 with a local revision of
            // 7 and a matching id is unchanged, while revision 8 is applied.
            bool unchanged = file.Revision == _settings.TeamRevision &&
                (string.IsNullOrEmpty(file.WriteId) || file.WriteId == _settings.TeamWriteId);

            // Pending local changes take priority: a newer remote file is merged in first, then
            // the result is forced out. The open-forms check repeats because a dialog may have
            // opened during the read.
            if (!joining && _settings.TeamPendingPush)
            {
                if (Application.OpenForms.Count > 1) return;
                if (!unchanged && file.Revision >= _settings.TeamRevision)
                    MergeOfflineChanges(file);
                await PushTeamAsync(true);
                return;
            }

            // An older or unchanged file is not applied. An unchanged file that lacks a section
            // synced here is force-pushed so it gains that section.
            if (!joining && (file.Revision < _settings.TeamRevision || unchanged))
            {
                if (unchanged)
                {
                    if (file.Settings == null && _settings.SyncsAnyTeamSetting() ||
                        file.QuickReplies == null && _settings.SyncsTeam("replies") && HasSharedQuickReplies())
                        await PushTeamAsync(true);
                }
                return;
            }

            if (Application.OpenForms.Count > 1) return;
            // A newer file, or any file during a join, is applied. It is then filled in the same
            // way if it lacks synced settings or replies.
            ApplyTeamFile(file);
            if (file.Settings == null && _settings.SyncsAnyTeamSetting() ||
                file.QuickReplies == null && _settings.SyncsTeam("replies") && HasSharedQuickReplies())
                await PushTeamAsync(true);
        }
    }
}
