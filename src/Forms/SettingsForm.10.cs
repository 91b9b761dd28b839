/*
 * Implements the workspace, saved-reply and save steps of the settings dialog, plus two modal
 * text-prompt helpers. Workspace edits run through a SectionEditForm, and ApplySectionServices
 * then reconciles membership in `_services`. Saved replies live in `_quickReplies`, and a ListBox
 * mirrors them one line per reply. Every change to that list ends with RefreshQuickReplyList,
 * which rebuilds the rows and reselects an index. BtnSave_Click validates passwords and team
 * settings in order, returning early on the first failure, then copies every control into
 * `_settings` and sets `_saveOk`. The static tables are dictionaries keyed by settings-section
 * names or team-sync item keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    public partial class SettingsForm
    {
        private void RenameWorkspace()
        {
            // A negative SelectedIndex means nothing is selected, so the method does nothing.
            int index = lstWorkspaces.SelectedIndex;
            if (index < 0) return;
            // The scope state is read once and used twice: for the editor's scope control and to
            // decide whether LocalOnly may change.
            bool scopeVisible = WorkspaceScopeVisible();
            WorkspaceItem current = _settings.Workspaces[index];
            // The workspace list and the current Id go to the editor along with the services, so
            // it can inspect the other sections.
            using (SectionEditForm form = new SectionEditForm(L.T("تعديل القسم"), current.Name, scopeVisible,
                current.LocalOnly, _services, _settings.Workspaces, current.Id))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                current.Name = form.SectionName;
                // When the scope control is hidden, the workspace keeps its existing LocalOnly
                // value rather than taking the dialog's default.
                if (scopeVisible) current.LocalOnly = form.LocalOnly;
                ApplySectionServices(current.Id, form.SelectedServiceIds, form.MoveOnlyIds);
            }
            // Both lists are rebuilt because renaming and membership changes alter what each row
            // shows; the service list keeps its current selection.
            RefreshWorkspaceList(index);
            RefreshServiceList(lstServices.SelectedIndex);
        }

        /// <summary>
        /// Reconciles each service against the editor's result in three cases: selected and
        /// move-only, selected and added, or deselected and removed. A service that changes is
        /// cloned, and the clone replaces it at the same index. Services whose membership already
        /// matches are left as they are.
        /// </summary>
        private void ApplySectionServices(string sectionId, System.Collections.Generic.HashSet<string> selected,
            System.Collections.Generic.HashSet<string> moveOnly)
        {
            for (int i = 0; i < _services.Count; i++)
            {
                ServiceItem service = _services[i];
                if (selected.Contains(service.Id))
                {
                    if (moveOnly.Contains(service.Id))
                    {
                        // A move is skipped only when sectionId is already the service's single
                        // workspace. For example, a service in {A, B} moved to A has a count of 2,
                        // so it is still cloned and moved.
                        if (service.AllWorkspaceIds().Count != 1 || !service.InWorkspace(sectionId))
                        {
                            ServiceItem c = service.Clone();
                            c.MoveToWorkspace(sectionId);
                            _services[i] = c;
                        }
                    }
                    else if (!service.InWorkspace(sectionId))
                    {
                        ServiceItem c = service.Clone();
                        c.AddToWorkspace(sectionId);
                        _services[i] = c;
                    }
                }
                else if (service.InWorkspace(sectionId))
                {
                    ServiceItem c = service.Clone();
                    c.RemoveFromWorkspace(sectionId);
                    _services[i] = c;
                }
            }
        }

        /// <summary>
        /// Asks for confirmation with No as the default button. It strips the workspace Id from
        /// every member service, keeping the services themselves, then removes the workspace.
        /// </summary>
        private void DeleteWorkspace()
        {
            int index = lstWorkspaces.SelectedIndex;
            if (index < 0) return;
            WorkspaceItem ws = _settings.Workspaces[index];
            if (MessageBox.Show(this, L.F("حذف القسم \"{0}\"؟\nخدماته لن تُحذف، وستصبح بدون قسم.", ws.Name),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
                L.MsgOptions) != DialogResult.Yes) return;
            // ToList evaluates the InWorkspace filter for all services before any
            // RemoveFromWorkspace call changes the result.
            foreach (ServiceItem s in _services.Where(x => x.InWorkspace(ws.Id)).ToList()) s.RemoveFromWorkspace(ws.Id);
            _settings.Workspaces.RemoveAt(index);
            // The active workspace is cleared so it never points at a deleted Id.
            if (_settings.ActiveWorkspaceId == ws.Id) _settings.ActiveWorkspaceId = null;
            // Keeps the selection at the same position, clamped to the new end. Deleting index 2
            // of 3 selects index 1, and deleting the only workspace passes -1.
            RefreshWorkspaceList(Math.Min(index, _settings.Workspaces.Count - 1));
            RefreshServiceList(lstServices.SelectedIndex);
        }

        /// <summary>
        /// Shows a small modal dialog with a label, a text box and OK/Cancel buttons. It returns
        /// the text on OK, which may be empty, and null on Cancel or close.
        /// </summary>
        public static string Prompt(IWin32Window owner, string title, string label, string value)
        {
            using (Form form = new Form())
            {
                form.Text = title;
                form.RightToLeft = L.RightToLeft;
                form.RightToLeftLayout = L.Rtl;
                form.FormBorderStyle = FormBorderStyle.FixedSingle;
                // The icon is only assigned when the provider has one, so the form otherwise keeps
                // its default icon.
                if (AppIconProvider.Icon != null) form.Icon = AppIconProvider.Icon;
                form.MinimizeBox = form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.CenterParent;
                form.ClientSize = new System.Drawing.Size(360, 130);
                form.Font = new System.Drawing.Font("Segoe UI", 10f);

                Label lbl = new Label { Text = label, AutoSize = true, Location = new System.Drawing.Point(16, 14) };
                TextBox txt = new TextBox
                {
                    Text = value,
                    Location = new System.Drawing.Point(16, 40),
                    Width = 328
                };
                Button ok = new Button
                {
                    Text = L.T("موافق"),
                    DialogResult = DialogResult.OK,
                    Location = new System.Drawing.Point(16, 82),
                    Size = new System.Drawing.Size(100, 32)
                };
                Button cancel = new Button
                {
                    Text = L.T("إلغاء"),
                    DialogResult = DialogResult.Cancel,
                    Location = new System.Drawing.Point(124, 82),
                    Size = new System.Drawing.Size(100, 32)
                };
                form.Controls.AddRange(new Control[] { lbl, txt, ok, cancel });
                // AcceptButton and CancelButton let Enter and Esc close the dialog with OK or
                // Cancel.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Theming and DPI scaling run after all controls are added, so they cover every
                // child.
                ThemeManager.ApplyToDialog(form, ThemeManager.Current);
                DpiHelper.ScaleForm(form);
                return form.ShowDialog(owner) == DialogResult.OK ? txt.Text : null;
            }
        }

        /// <summary>
        /// The local-only scope option is offered only when not in team mode, team sync is switched
        /// on in this form, and "workspaces" is in the sync state.
        /// </summary>
        private bool WorkspaceScopeVisible()
        {
            return !_teamMode && _teamOnInForm && _syncState.Contains("workspaces");
        }

        /// <summary>
        /// Same layout as Prompt, plus an optional local-only checkbox. localOnly is false on
        /// cancel, and true only when the checkbox was both shown and checked.
        /// </summary>
        public static string PromptWithScope(IWin32Window owner, string title, string label, string value,
            bool showScope, bool localDefault, out bool localOnly)
        {
            localOnly = false;
            using (Form form = new Form())
            {
                form.Text = title;
                form.RightToLeft = L.RightToLeft;
                form.RightToLeftLayout = L.Rtl;
                form.FormBorderStyle = FormBorderStyle.FixedSingle;
                if (AppIconProvider.Icon != null) form.Icon = AppIconProvider.Icon;
                form.MinimizeBox = form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.CenterParent;
                // Adds 32 pixels of height for the checkbox row: 162 instead of 130, and the
                // buttons move from 82 to 114 to match.
                form.ClientSize = new System.Drawing.Size(360, showScope ? 162 : 130);
                form.Font = new System.Drawing.Font("Segoe UI", 10f);

                Label lbl = new Label { Text = label, AutoSize = true, Location = new System.Drawing.Point(16, 14) };
                TextBox txt = new TextBox
                {
                    Text = value,
                    Location = new System.Drawing.Point(16, 40),
                    Width = 328
                };
                // The checkbox is always created but hidden when showScope is false. Its Checked
                // value then cannot leak out, because of the showScope test below.
                CheckBox chk = new CheckBox
                {
                    Text = L.T("خاص بهذا الجهاز فقط"),
                    AutoSize = true,
                    Location = new System.Drawing.Point(16, 76),
                    Checked = localDefault,
                    Visible = showScope
                };
                int buttonTop = showScope ? 114 : 82;
                Button ok = new Button
                {
                    Text = L.T("موافق"),
                    DialogResult = DialogResult.OK,
                    Location = new System.Drawing.Point(16, buttonTop),
                    Size = new System.Drawing.Size(100, 32)
                };
                Button cancel = new Button
                {
                    Text = L.T("إلغاء"),
                    DialogResult = DialogResult.Cancel,
                    Location = new System.Drawing.Point(124, buttonTop),
                    Size = new System.Drawing.Size(100, 32)
                };
                form.Controls.AddRange(new Control[] { lbl, txt, chk, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                ThemeManager.ApplyToDialog(form, ThemeManager.Current);
                DpiHelper.ScaleForm(form);
                if (form.ShowDialog(owner) != DialogResult.OK) return null;
                // A hidden checkbox with localDefault true still yields false here.
                localOnly = showScope && chk.Checked;
                return txt.Text;
            }
        }

        /// <summary>
        /// Builds the saved-replies page: a table-backed list with hover tooltips, a
        /// move/add/edit/delete footer, a hint and a header. The list is then filled from
        /// `_quickReplies`.
        /// </summary>
        private Panel BuildQuickReplies()
        {
            Panel panel = new Panel();
            Label hint = new Label { Text = L.T("للإدراج: اكتب / أو \\ في مربع الكتابة داخل أي خدمة. لحفظ نص محدد في النصوص المحفوظة: أيقونة النسخ أو Ctrl+Shift+S."), Dock = DockStyle.Bottom, Height = 44, ForeColor = System.Drawing.Color.Gray };
            lstQuickReplies = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Font = new System.Drawing.Font("Segoe UI", 11f) };
            lstQuickReplies.DoubleClick += (s, e) => EditQuickReply();
            // AutoPopDelay is 30000 ms, matching the duration passed to Show, so the full text
            // stays up for 30 seconds.
            ToolTip replyTip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 300, ReshowDelay = 100 };
            // Remembers which row the tooltip belongs to, so moving within the same row does not
            // re-show and reposition it.
            int tipIndex = -1;
            lstQuickReplies.MouseMove += (s, e) =>
            {
                int idx = lstQuickReplies.IndexFromPoint(e.Location);
                // The point must lie inside the item's rectangle. Otherwise the pointer counts as
                // being over no row, and any tooltip is hidden.
                if (idx >= 0 && !lstQuickReplies.GetItemRectangle(idx).Contains(e.Location)) idx = -1;
                if (idx == tipIndex) return;
                tipIndex = idx;
                // The range check guards against the ListBox rows and `_quickReplies` being out of
                // step.
                if (idx < 0 || idx >= _quickReplies.Count)
                {
                    replyTip.Hide(lstQuickReplies);
                    return;
                }
                string text = (_quickReplies[idx].Text ?? "").Trim();
                // Long replies are cut to 500 characters plus an ellipsis, so a reply of 800
                // characters shows its first 500.
                if (text.Length > 500) text = text.Substring(0, 500) + "…";
                if (text.Length == 0)
                {
                    replyTip.Hide(lstQuickReplies);
                    return;
                }
                replyTip.Show(text, lstQuickReplies, e.X + 16, e.Y + 20, 30000);
            };
            // Resetting tipIndex on leave makes the next entry into the same row show the tooltip
            // again.
            lstQuickReplies.MouseLeave += (s, e) =>
            {
                tipIndex = -1;
                replyTip.Hide(lstQuickReplies);
            };
            FlowLayoutPanel listFooter = MakeSidePanel(() => MoveQuickReply(-1), () => MoveQuickReply(1),
                AddQuickReply, EditQuickReply, DeleteQuickReply);
            // Team licenses get an extra sharing column. Both sets of column widths add up to 1.0:
            // 0.22+0.17+0.31+0.30, and 0.34+0.22+0.44.
            if (_teamLicense)
                panel.Controls.Add(MakeTable(lstQuickReplies,
                    new[] { L.T("الاسم"), L.T("الاختصار"), L.T("الأرقام"), L.T("المشاركة") },
                    new[] { 0.22f, 0.17f, 0.31f, 0.30f },
                    ReplyCells,
                    null,
                    ReplyChips));
            else
                panel.Controls.Add(MakeTable(lstQuickReplies,
                    new[] { L.T("الاسم"), L.T("الاختصار"), L.T("الأرقام") },
                    new[] { 0.34f, 0.22f, 0.44f },
                    ReplyCells,
                    null,
                    ReplyChips));
            // The Fill table was added first, so WinForms docks it last. The header, hint and
            // footer claim their edges first, and the table takes the remaining space.
            panel.Controls.Add(listFooter);
            panel.Controls.Add(hint);
            FlowLayoutPanel cap = MakeHeader("النصوص المحفوظة");
            AddListPill(cap, "replies");
            cap.AutoSize = false;
            cap.Dock = DockStyle.Top;
            cap.Height = 40;
            panel.Controls.Add(cap);
            // Passing -1 fills the list without selecting any row.
            RefreshQuickReplyList(-1);
            return panel;
        }

        /// <summary>
        /// Builds one list row: the title, then "/shortcut" if one is set, then in parentheses the
        /// scope and an origin note. For example, a title of Hi with shortcut hi becomes "Hi   /hi
        /// (names…)".
        /// </summary>
        private string DescribeQuickReply(QuickReply r)
        {
            string scope;
            if (r.IsForAllServices())
                scope = L.T("كل الأرقام");
            else
            {
                // Service Ids with no matching entry in `_services` are dropped. If none remain, a
                // fixed translated note replaces the name list.
                System.Collections.Generic.List<string> names = r.ServiceIds
                    .Select(id => _services.FirstOrDefault(x => x.Id == id))
                    .Where(x => x != null)
                    .Select(x => x.Name)
                    .ToList();
                scope = names.Count == 0 ? L.T("أرقام غير موجودة على هذا الجهاز") : string.Join(L.T("، "), names);
            }
            bool shared = _teamOnInForm && _syncState.Contains("replies");
            // A local-only reply takes precedence over the shared note; otherwise the shared note
            // appears only when replies sync with the team.
            string origin = r.LocalOnly ? L.T(" — خاص بهذا الجهاز")
                : (shared ? " — " + L.T("مشترك مع الفريق") : "");
            return r.Title + (string.IsNullOrEmpty(r.Shortcut) ? "" : "   /" + r.Shortcut) + "   (" + scope + origin + ")";
        }

        private void RefreshQuickReplyList(int selectIndex)
        {
            // Queued state refresh runs even before the list control exists, so it is called
            // before the null check.
            BeginInvokeApplyState();
            if (lstQuickReplies == null) return;
            lstQuickReplies.Items.Clear();
            foreach (QuickReply r in _quickReplies) lstQuickReplies.Items.Add(DescribeQuickReply(r));
            // Out-of-range indexes, including -1, leave nothing selected.
            if (selectIndex >= 0 && selectIndex < lstQuickReplies.Items.Count) lstQuickReplies.SelectedIndex = selectIndex;
        }

        /// <summary>
        /// Reports whether reply sharing is fully configured. It reads the current, unsaved form
        /// controls when they exist and falls back to `_settings` otherwise. Besides a team
        /// license, it needs team enabled, "replies" sync on, and a non-null TeamPath.
        /// </summary>
        private bool TeamConfiguredInForm()
        {
            if (!_teamLicense) return false;
            // A null TeamEnabled in settings counts as off.
            bool enabled = chkTeamEnabled == null ? _settings.TeamEnabled ?? false : chkTeamEnabled.Checked;
            bool sync = _teamSyncChecks.ContainsKey("replies") ? _teamSyncChecks["replies"].Checked : _settings.SyncsTeam("replies");
            if (!enabled || !sync) return false;
            return TeamSync.TeamPath(txtSharedFolder == null ? _settings.SharedFolder : txtSharedFolder.Text.Trim(),
                txtTeamName == null ? _settings.TeamName : txtTeamName.Text.Trim()) != null;
        }

        private void AddQuickReply()
        {
            // Free licenses stop at 3 replies: with 3 already saved, the upgrade dialog opens
            // instead of the editor.
            if (LicenseManager.IsFree && _quickReplies.Count >= 3)
            {
                UpgradeForm.ShowFor(this, L.T("الرخصة المجانية تسمح بـ 3 نصوص محفوظة فقط."));
                return;
            }
            using (QuickReplyEditForm f = new QuickReplyEditForm(null, _services, null, TeamConfiguredInForm(), _teamMode))
            {
                // A null Result is treated the same as cancelling, so nothing is added.
                if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
                _quickReplies.Add(f.Result);
                // Selects the new reply, which is always appended at the end.
                RefreshQuickReplyList(_quickReplies.Count - 1);
            }
        }

        private void EditQuickReply()
        {
            int i = lstQuickReplies.SelectedIndex;
            if (i < 0) return;
            using (QuickReplyEditForm f = new QuickReplyEditForm(_quickReplies[i], _services, null, TeamConfiguredInForm(), _teamMode))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
                // The edited reply replaces the old entry in the same position, so the list order
                // is kept.
                _quickReplies[i] = f.Result;
                RefreshQuickReplyList(i);
            }
        }

        private void DeleteQuickReply()
        {
            int i = lstQuickReplies.SelectedIndex;
            if (i < 0) return;
            QuickReply r = _quickReplies[i];
            // For a reply that is not local-only, an extra sentence is appended to the
            // confirmation text.
            string msg = L.F("حذف النص المحفوظ \"{0}\"؟", r.Title) + (r.LocalOnly ? "" : L.T("\nهذا نص عام، وسيُحذف من كل أجهزة الفريق."));
            if (MessageBox.Show(this, msg, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, L.MsgOptions) != DialogResult.Yes) return;
            _quickReplies.RemoveAt(i);
            // Selection stays at the same position, clamped to the last row, or -1 when the list
            // becomes empty.
            RefreshQuickReplyList(Math.Min(i, _quickReplies.Count - 1));
        }

        /// <summary>
        /// Swaps the selected reply with its neighbour delta rows away. Moves past either end are
        /// ignored; for example, i=0 with delta -1 gives j=-1, which returns.
        /// </summary>
        private void MoveQuickReply(int delta)
        {
            int i = lstQuickReplies.SelectedIndex, j = i + delta;
            if (i < 0 || j < 0 || j >= _quickReplies.Count) return;
            QuickReply item = _quickReplies[i];
            _quickReplies[i] = _quickReplies[j];
            _quickReplies[j] = item;
            RefreshQuickReplyList(j);
            // Called after the refresh, so it works on the rebuilt list with j selected.
            ShowNeighbors(lstQuickReplies, j);
        }

        private void Warn(string msg)
        {
            MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, L.MsgOptions);
        }

        /// <summary>
        /// Validates in a fixed order and returns on the first failure, leaving `_settings`
        /// untouched. Once every check passes, it writes all controls into `_settings`, refreshes
        /// the password and recovery hashes when a new password is typed, renumbers Order, and sets
        /// `_saveOk`.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            string pass = txtPassword.Text;
            string pass2 = txtPassword2.Text;
            // Password checks run only when either box has text; leaving both empty keeps the
            // stored password.
            if (pass.Length > 0 || pass2.Length > 0)
            {
                if (pass != pass2)
                {
                    ShowSection(_securityIndex);
                    Warn(L.T("كلمتا المرور غير متطابقتين."));
                    return;
                }
                if (pass.Length < 4)
                {
                    ShowSection(_securityIndex);
                    Warn(L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل."));
                    return;
                }
            }
            string newTeamPath = TeamSync.TeamPath(txtSharedFolder.Text.Trim(), txtTeamName.Text.Trim());
            string oldTeamPath = TeamSync.TeamPath(_settings.SharedFolder, _settings.TeamName);
            // The network probe runs only when the team path is non-null and differs from the
            // saved one.
            if (newTeamPath != null && newTeamPath != oldTeamPath)
            {
                // File.Exists runs on a worker thread and is waited for at most 3000 ms. A slow or
                // unreachable share then produces a warning instead of blocking the dialog
                // indefinitely.
                var probe = System.Threading.Tasks.Task.Run(delegate
                {
                    // Any exception during the check counts as the path not existing.
                    try { return File.Exists(newTeamPath); }
                    catch { return false; }
                });
                if (!probe.Wait(3000))
                {
                    Warn(L.T("تعذّر الوصول إلى مجلد الشبكة الآن. تأكد أن السيرفر يعمل، ثم احفظ مرة أخرى."));
                    return;
                }
                bool exists = probe.Result;
                // The confirmation text depends on whether the path exists: joining an existing
                // team or creating a new one.
                string pathReply = exists
                    ? L.F("الفريق \"{0}\" موجود.\nستُستبدل قائمة الأقسام والخدمات على هذا الجهاز بقائمة الفريق.\n\nمتابعة؟", txtTeamName.Text.Trim())
                    : L.F("سيُنشأ فريق جديد باسم \"{0}\" من خدمات هذا الجهاز.\n\nمتابعة؟", txtTeamName.Text.Trim());
                if (MessageBox.Show(this, pathReply, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, L.MsgOptions) != DialogResult.Yes)
                    return;
            }
            // A team name with no shared folder is rejected, and that section is shown.
            if (chkTeamEnabled.Checked && !string.IsNullOrWhiteSpace(txtTeamName.Text) && string.IsNullOrWhiteSpace(txtSharedFolder.Text))
            {
                ShowSection(_sectionNames.IndexOf("الفريق والتحديث"));
                Warn(L.T("لاستخدام اسم الفريق حدّد مجلد البرنامج على الشبكة."));
                return;
            }
            // Enabling the lock requires either a newly typed password or an already stored hash.
            if (chkLock.Checked && pass.Length == 0 && string.IsNullOrEmpty(_settings.PasswordHash))
            {
                ShowSection(_securityIndex);
                Warn(L.T("لتفعيل القفل اكتب كلمة مرور."));
                return;
            }
            _settings.StartWithWindows = chkStartWithWindows.Checked;
            _settings.StartMinimized = chkStartMinimized.Checked;
            _settings.MinimizeToTray = chkMinimizeToTray.Checked;
            _settings.HibernateEnabled = chkHibernate.Checked;
            _settings.WaHideDesktopBanner = chkWaHideBanner.Checked;
            _settings.WaAutoRefreshTeam = chkWaAutoRefresh.Checked;
            // Combo index 1 maps to "On" and index 2 to "Off"; any other index, including 0, maps
            // to null.
            _settings.WaAutoRefreshLocal = cmbWaAutoRefreshLocal.SelectedIndex == 1 ? "On"
                : cmbWaAutoRefreshLocal.SelectedIndex == 2 ? "Off" : null;
            // The local override is kept only when team sync is enabled and "waAutoRefresh" is in
            // the sync state; otherwise it is cleared to null.
            if (!chkTeamEnabled.Checked || !_syncState.Contains("waAutoRefresh"))
                _settings.WaAutoRefreshLocal = null;
            // Keeps digits only, so "+966" is stored as "966" and null text becomes an empty
            // string.
            _settings.DefaultCountryCode = new string((txtCountryCode.Text ?? "").Where(char.IsDigit).ToArray());
            _settings.PhonePrefixRules = (txtPhoneRules.Text ?? "").Trim();
            _settings.SharedFolder = string.IsNullOrWhiteSpace(txtSharedFolder.Text) ? null : txtSharedFolder.Text.Trim();
            _settings.TeamName = string.IsNullOrWhiteSpace(txtTeamName.Text) ? null : txtTeamName.Text.Trim();
            _settings.TeamEnabled = chkTeamEnabled.Checked;
            _settings.TeamSyncItems = _teamSyncChecks.Where(kv => kv.Value.Checked).Select(kv => kv.Key).ToList();
            _settings.UpdateMode = cmbUpdateMode.SelectedIndex == 1 ? "Auto" : "Ask";
            _settings.DeveloperMode = chkDeveloperMode.Checked;
            _settings.HibernateMinutes = (int)numHibernateMinutes.Value;
            _settings.HibernateWakeEnabled = chkHibernateWake.Checked;
            _settings.HibernateWakeEvery = (int)numWakeEvery.Value;
            _settings.HibernateWakeFor = (int)numWakeFor.Value;
            _settings.Theme = ThemeManager.All[cmbTheme.SelectedIndex].Key;
            // Math.Max clamps an unselected language combo (-1) to the first language.
            _settings.Language = L.All[Math.Max(0, cmbLanguage.SelectedIndex)].Code;
            _settings.SidebarPosition = cmbSidebar.SelectedIndex == 1 ? "Right" : "Left";
            _settings.IconSize = IconSizeKeys[cmbIconSize.SelectedIndex];
            _settings.NotificationsEnabled = chkNotifications.Checked;
            _settings.MuteSounds = chkMute.Checked;
            _settings.DndScheduleEnabled = chkDndSchedule.Checked;
            // Stores times as minutes after midnight; 22:30 becomes 22*60+30 = 1350.
            _settings.DndStartMinutes = dtpDndStart.Value.Hour * 60 + dtpDndStart.Value.Minute;
            _settings.DndEndMinutes = dtpDndEnd.Value.Hour * 60 + dtpDndEnd.Value.Minute;
            _settings.LockEnabled = chkLock.Checked;
            _settings.LockOnStartup = chkLockOnStartup.Checked;
            // A new hash and salt are created only when a password was typed; otherwise the stored
            // ones remain.
            if (pass.Length > 0)
            {
                string salt, hash;
                PasswordHelper.CreateHash(pass, out hash, out salt);
                _settings.PasswordHash = hash;
                _settings.PasswordSalt = salt;
                string code = PasswordHelper.CreateRecoveryCode();
                string rhash, rsalt;
                // The recovery code is normalized before hashing, so later entry is compared in
                // the same normalized form.
                PasswordHelper.CreateHash(PasswordHelper.NormalizeRecoveryCode(code), out rhash, out rsalt);
                _settings.RecoveryHash = rhash;
                _settings.RecoverySalt = rsalt;
                // A clipboard failure is ignored; the code is still shown in the message box.
                try { Clipboard.SetText(code); } catch { }
                MessageBox.Show(this, L.F("رمز الاسترداد:\n\n{0}\n\nاحتفظ به في مكان آمن (نُسخ إلى الحافظة). إذا نسيت كلمة المرور، اضغط \"نسيت كلمة المرور؟\" في شاشة القفل وأدخل هذا الرمز.\nلن يظهر هذا الرمز مرة أخرى.", code),
                    L.T("رمز الاسترداد"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, L.MsgOptions);
            }
            // Order is rewritten from each item's list position, so the saved order follows the
            // current list arrangement.
            for (int i = 0; i < _services.Count; i++) _services[i].Order = i;
            for (int i = 0; i < _quickReplies.Count; i++) _quickReplies[i].Order = i;
            _saveOk = true;
        }
        /// <summary>
        /// The key index matches the icon-size combo index used in BtnSave_Click.
        /// </summary>
        private static readonly string[] IconSizeKeys = new[] { "Small", "Normal", "Large" };
        /// <summary>
        /// These L.T calls run once, in the static initializer, so the names use the language in
        /// effect when SettingsForm is first used.
        /// </summary>
        private static readonly string[] IconSizeNames = new[] { L.T("صغير"), L.T("عادي"), L.T("كبير") };
        /// <summary>
        /// Keyed by settings-section name; each value is that section's subtitle text.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> SectionSubtitles =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "الحساب", "الدخول بحسابك على الموقع لربط البرنامج برخصتك" },
                { "عام", "اللغة وطريقة تشغيل البرنامج وإغلاقه" },
                { "المظهر", "الثيم ومكان الشريط الجانبي وحجم الأيقونات" },
                { "واتساب", "التحديث التلقائي، واجهة واتساب، وأرقام الهاتف" },
                { "الخدمات", "الخدمات الظاهرة في الشريط الجانبي وترتيبها" },
                { "الأقسام", "تجميع الخدمات في أقسام منفصلة" },
                { "النصوص المحفوظة", "ردود جاهزة تُدرَج في أي محادثة بكتابة / أو \\" },
                { "الإشعارات", "الإشعارات والأصوات وأوقات عدم الإزعاج" },
                { "التدقيق الإملائي", "لغات التدقيق الإملائي المثبتة في Windows" },
                { "الأمان", "قفل البرنامج بكلمة مرور وأدوات المطور" },
                { "الفريق والتحديث", "مجلد الشبكة، المزامنة مع الفريق، وتحديث البرنامج" },
                { "حول", "الإصدار ومسار التشغيل" }
            };

        /// <summary>
        /// Keyed by the same section names as SectionSubtitles; each value is a one-character
        /// string.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> SectionGlyphs =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "الحساب", "\uE77B" }, { "عام", "\uE713" }, { "المظهر", "\uE790" }, { "واتساب", "\uE8BD" }, { "الخدمات", "\uE71D" },
                { "الأقسام", "\uE8B7" }, { "النصوص المحفوظة", "\uE70B" }, { "الإشعارات", "\uEA8F" },
                { "التدقيق الإملائي", "\uE70F" }, { "الأمان", "\uE72E" }, { "الفريق والتحديث", "\uE716" }, { "حول", "\uE946" }
            };

        /// <summary>
        /// Keys are the team-sync item names, such as "replies", "workspaces" and "waAutoRefresh",
        /// which this file checks in `_syncState` and `_teamSyncChecks`.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<string, string> SyncItemLabels =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "services", "الخدمات (القائمة والترتيب والخيارات)" },
                { "workspaces", "الأقسام" },
                { "replies", "النصوص المحفوظة العامة" },
                { "theme", "الثيم" },
                { "sidebar", "مكان الشريط الجانبي" },
                { "iconSize", "حجم أيقونات الخدمات" },
                { "language", "اللغة" },
                { "startWithWindows", "التشغيل مع Windows" },
                { "startMinimized", "التشغيل مصغّراً" },
                { "minimizeToTray", "البقاء في Tray عند الإغلاق" },
                { "countryCode", "رمز الدولة الافتراضي" },
                { "prefixRules", "قواعد البادئات المحلية" },
                { "waAutoRefresh", "التحديث التلقائي لواتساب" },
                { "waHideBanner", "إخفاء رسالة Get WhatsApp for Windows" },
                { "updateMode", "طريقة تحديث البرنامج" },
                { "recovery", "رمز استرداد القفل" }
            };

        /// <summary>
        /// Section names grouped into two static arrays, using the same keys as SectionSubtitles.
        /// </summary>
        private static readonly string[] TeamListPages = { "الخدمات", "الأقسام", "النصوص المحفوظة" };
        private static readonly string[] TeamInfoPages = { "حول" };

        /// <summary>
        /// Holds one named setting within a section: a getter for its current value, an Initial
        /// string, its SettingsRow, and a Password flag.
        /// </summary>
        private class Tracker
        {
            public string Section;
            public string Name;
            public Func<string> Get;
            public string Initial;
            public SettingsRow Row;
            public bool Password;
        }

        /// <summary>
        /// Links a team item key to its form control, with delegates that get and set the value on
        /// a TeamSettings instance as object.
        /// </summary>
        private class TeamItem
        {
            public string Item;
            public Control Field;
            public Func<TeamSettings, object> Get;
            public Action<TeamSettings, object> Set;
        }
    }
}
