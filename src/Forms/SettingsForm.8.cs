/*
 * Runs the team-editing side of the settings dialog and the services list editor. OpenTeam reads a
 * shared team file from the network and checks the admin password through AuthenticateAdminFor. It
 * then stores the result in _editTeamName, _editTeamPath, _editFile and _editSettings, which
 * EnterTeamMode, ChangeEditedTeam and DoApplyTeam rely on. Entering team mode captures this
 * device's field values and lists (_deviceValues, _deviceServices and related fields) before the
 * widgets are overwritten with the file's content, and RestoreDeviceLists puts the lists back and
 * clears that snapshot. Network reads and writes go through RunWithTimeout with fixed millisecond
 * limits, and a null result is handled as a failure with a warning. The rest handles section
 * navigation and reordering, editing, pausing and deleting entries in lstServices, which mirrors
 * _services.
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
        /// <summary>
        /// Returns false and leaves the previous edit state untouched when the read fails or
        /// authentication is cancelled. A path already in _unlockedTeams skips the password prompt
        /// for the rest of the dialog.
        /// </summary>
        private bool OpenTeam(string folder, string name)
        {
            var path = TeamSync.TeamPath(folder, name);

            // The read blocks the UI thread for up to 4000 ms, so a wait cursor is shown around
            // it.
            Cursor = Cursors.WaitCursor;
            var saved = RunWithTimeout(() => TeamSync.Read(path), 4000);
            Cursor = Cursors.Default;

            if (saved == null)
            {
                Warn(L.T("تعذّر قراءة ملف الفريق من الشبكة. تأكد من مجلد الشبكة واسم الفريق وطبّقهما أولاً، ثم حاول مرة أخرى."));
                return false;
            }
            if (!_unlockedTeams.Contains(path))
            {
                // Reassigned because authentication may return a newer copy of the file after it
                // writes or clears the admin hash.
                saved = AuthenticateAdminFor(path, saved);
                if (saved == null) return false;
                _unlockedTeams.Add(path);
            }

            _editTeamName = name;
            _editTeamPath = path;
            _editFile = saved;
            _editSettings = saved.Settings;
            return true;
        }

        // Admin authentication for the file at `path`.
        private TeamFile AuthenticateAdminFor(string path, TeamFile f)
        {
            // Gives at most three rounds. A reset clears the hash and loops, so the next round
            // takes the first-access branch and asks for a new password.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (string.IsNullOrEmpty(f.AdminHash))  // first network access
                {
                    // With no stored hash, the user picks a password and its hash and salt are
                    // written into the file, waiting up to 6000 ms.
                    using (var dlg = new AdminPasswordForm(true, null, false))
                    {
                        if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                        string h, s; PasswordHelper.CreateHash(dlg.Password, out h, out s);
                        var set = RunWithTimeout(() => TeamSync.Update(path, x =>
                        {
                            x.AdminHash = h; x.AdminSalt = s;
                        }), 6000);
                        if (set == null)
                        {
                            Warn(L.T("تعذّر حفظ كلمة مرور المسؤول في ملف الفريق."));
                            return null;
                        }
                        // When the file is the one this device already uses, the device-side cache
                        // and settings are refreshed and TeamWritten is set.
                        if (IsDeviceTeamPath(path))
                        {
                            _teamFileCache = set;
                            _teamSettings = set.Settings;
                            TeamWritten = true;
                        }
                        return set;
                    }
                }

                // Copied so the verify lambda checks against this round's file, since f is
                // replaced later in the loop.
                var current = f;
                using (var dlg = new AdminPasswordForm(false,
                           p => PasswordHelper.Verify(p, current.AdminHash,
                                                      current.AdminSalt),
                           canReset: true))
                {
                    // OK means the verifier accepted a password and Retry is the reset request
                    // enabled by canReset. Any other result cancels.
                    var r = dlg.ShowDialog(this);
                    if (r == DialogResult.OK) return f;
                    if (r != DialogResult.Retry) return null;
                }

                // "Forgot it": only a Windows user with write access on
                // the shared folder may clear the hash; the next round
                // asks for a new password.
                var folder = SharedFolderInForm();
                var probe = System.Threading.Tasks.Task.Run(
                    () => UpdateManager.IsFolderWritable(folder));
                // The write-access probe gets 5000 ms. A timeout or any result other than true
                // counts as not writable.
                bool writable = probe.Wait(5000) ? probe.Result == true : false;
                if (!writable)
                {
                    Warn(L.T("إعادة تعيين كلمة مرور المسؤول ممكنة فقط من جهاز يملك صلاحية الكتابة على مجلد البرنامج في الشبكة."));
                    return null;
                }
                // Clears both hash and salt. The updated file becomes f, so the next round prompts
                // for a new password.
                var cleared = RunWithTimeout(() => TeamSync.Update(path, x =>
                {
                    x.AdminHash = null; x.AdminSalt = null;
                }), 6000);
                if (cleared == null)
                {
                    Warn(L.T("تعذّر حفظ كلمة مرور المسؤول في ملف الفريق."));
                    return null;
                }
                f = cleared;
            }
            // Reached only after three rounds ended in resets without a password being set or
            // accepted.
            return null;
        }

        private void EnterTeamMode()
        {
            // Returns without changes if already in team mode, if team sync is off in the form, if
            // the user keeps unsaved edits, or if no team file could be opened.
            if (_teamMode || !_teamOnInForm) return;
            if (!ResolvePendingBeforeSwitch()) return;    // kept unsaved edits
            if (!PickAndOpenTeam()) return;

            // First entry per dialog: remember this device's own values.
            _deviceValues = _teamItems.ToDictionary(x => x.Item, x => ReadCtl(x.Field));

            _teamMode = true;
            foreach (var it in _teamItems)
            {
                it.Field.Enabled = true;            // edit shared values now
                // EditValue returning null means the file has no value for the item, so the field
                // keeps this device's captured value.
                WriteCtl(it.Field, EditValue(it) ?? _deviceValues[it.Item]);
            }
            LoadTeamLists(_editFile);
            ApplySharedFieldStates();
            SetTeamModeVisibility(true);
            StyleModeBar();
            ResetBaseline();    // nothing unsaved yet in team mode
            _btnApply.Enabled = true;
            UpdateApplyState();
        }

        // Switches team mode to another team file; this device's own
        // values stay as captured on entry.
        private void ChangeEditedTeam()
        {
            if (!_teamMode) return;
            if (!ResolvePendingBeforeSwitch()) return;     // kept unsaved edits
            if (!PickAndOpenTeam()) return;
            foreach (var it in _teamItems)  // make the widgets reflect the file
                WriteCtl(it.Field, EditValue(it) ??
                    (_deviceValues != null && _deviceValues.ContainsKey(it.Item) ? _deviceValues[it.Item] : null));
            LoadTeamLists(_editFile);
            StyleModeBar();
            ResetBaseline();
            _btnApply.Enabled = true;
            UpdateApplyState();
        }

        // Saves the team-edit dialog to the team file; never closes it.
        private bool DoApplyTeam()
        {
            // Falls back to the team path entered in the form when no team file has been opened
            // for editing.
            var path = _editTeamPath ?? TeamPathInForm();
            var values = _teamItems.ToDictionary(x => x.Item, x => ReadCtl(x.Field));
            // Built from this device's settings and used only when the file has no settings yet.
            var defaults = TeamSettings.From(_settings);
            // Each saved item is a clone with Order set to its list position and LocalOnly
            // cleared, so everything written is shared. For example, three services are saved with
            // Order 0, 1 and 2.
            var services = _services.Select((x, n) =>
            {
                var c = x.Clone(); c.Order = n; c.LocalOnly = false; return c;
            }).ToList();
            var workspaces = (_settings.Workspaces ?? new List<WorkspaceItem>()).Select(w =>
            {
                var c = w.Clone(); c.LocalOnly = false; return c;
            }).ToList();
            var replies = _quickReplies.Select((r, n) =>
            {
                var c = r.Clone(); c.Order = n; c.LocalOnly = false; return c;
            }).ToList();

            // Applies the mutation to the file and returns the updated file, or null on failure or
            // after the 8000 ms limit.
            var set = RunWithTimeout(() => TeamSync.Update(path, f =>
            {
                // The file's own settings, or this device's as a base
                // when the file has none yet.
                var s = f.Settings ?? defaults;
                // Writes every team item's current widget value into the settings object,
                // replacing what the file held.
                foreach (var it in _teamItems) it.Set(s, values[it.Item]);
                f.Settings = s;
                f.Services = TeamSync.StripLocal(services);
                f.Workspaces = workspaces;
                f.QuickReplies = replies;
            }), 8000);
            if (set == null)
            {
                Warn(L.T("تعذّر حفظ إعدادات الفريق في ملف الفريق على الشبكة."));
                return false;
            }

            // The saved file becomes the new edit state, and ResetBaseline marks the form as
            // having nothing unsaved.
            _editFile = set;
            _editSettings = set.Settings;
            if (IsDeviceTeamPath(path))     // this team file is in use now
            {
                _teamFileCache = set;
                _teamSettings = set.Settings;
                TeamWritten = true;
            }
            ResetBaseline();
            _btnApply.Enabled = true;
            UpdateApplyState();
            return true;
        }

        // Team mode swaps the shared lists to the file's content and back.
        private void LoadTeamLists(TeamFile f)
        {
            // The snapshot is taken only when none exists. Switching between teams therefore keeps
            // the device's original lists instead of capturing a team's lists as the device's.
            if (_deviceServices == null)    // first time: keep this device's lists
            {
                _deviceServices = _services.ToList();
                // The workspace list reference is kept as is; _settings.Workspaces is given a new
                // list just below.
                _deviceWorkspaces = _settings.Workspaces;
                _deviceReplies = _quickReplies.ToList();
            }
            _services.Clear();
            if (f != null && f.Services != null)
                _services.AddRange(f.Services.Where(x => x != null).Select(x => x.Clone()));
            _settings.Workspaces = f != null && f.Workspaces != null
                ? f.Workspaces.Where(w => w != null).Select(w => w.Clone()).ToList()
                : new List<WorkspaceItem>();
            _quickReplies.Clear();
            if (f != null && f.QuickReplies != null)
                _quickReplies.AddRange(f.QuickReplies
                    .Where(r => r != null && !r.LocalOnly).OrderBy(r => r.Order)
                    .Select(r => r.Clone()));
            RefreshAllLists();
        }

        private void RestoreDeviceLists()
        {
            // Does nothing without a snapshot. Clearing the snapshot afterwards lets the next
            // LoadTeamLists capture fresh device lists.
            if (_deviceServices == null) return;
            _services.Clear();
            _services.AddRange(_deviceServices);
            _settings.Workspaces = _deviceWorkspaces;
            _quickReplies.Clear();
            _quickReplies.AddRange(_deviceReplies);
            _deviceServices = null;
            _deviceWorkspaces = null;
            _deviceReplies = null;
            RefreshAllLists();
        }

        private void RefreshAllLists()
        {
            // The services and workspaces lists are checked for null because they may not exist
            // yet; the quick reply list is refreshed without a check.
            if (lstServices != null) RefreshServiceList(-1);
            if (lstWorkspaces != null) RefreshWorkspaceList(-1);
            RefreshQuickReplyList(-1);
        }

        private void ShowSection(int index)
        {
            WithoutFlicker(_content, () => ShowSectionCore(index));
        }

        private void ShowSectionCore(int index)
        {
            // Shows only the chosen page and restyles each nav button from the current theme. The
            // accent colour differs in team mode.
            _currentSection = index;
            for (int i = 0; i < _sections.Count; i++)
            {
                _sections[i].Visible = (i == index);
                var t = ThemeManager.Current;
                var sb = _navButtons[i] as NavButton;
                if (sb != null)
                {
                    sb.Back = t.SidebarBack;
                    sb.SelectedBack = t.SelectedBack;
                    sb.HoverBack = t.HoverBack;
                    sb.Fore = t.SidebarFore;
                    sb.AccentColor = _teamMode ?
                        SettingsPalette.TeamAccent(t) : SettingsPalette.Accent(t);
                    sb.SetSelected(i == index);
                }
                else
                {
                    _navButtons[i].BackColor = (i == index) ? t.SelectedBack : t.SidebarBack;
                    _navButtons[i].ForeColor = t.SidebarFore;
                    _navButtons[i].FlatAppearance.MouseOverBackColor = t.HoverBack;
                }
            }
            Action relayout;
            // Runs the page's registered relayout action, if it has one, after the page becomes
            // visible.
            if (index >= 0 && index < _sections.Count &&
                _sectionRelayout.TryGetValue(_sections[index], out relayout))
                relayout();

            // Keep the keyboard inside the dialog: move focus to the
            // selected nav button, or clear it if the page still holds it.
            if (IsHandleCreated && Visible &&
                index >= 0 && index < _navButtons.Count)
            {
                var nb = _navButtons[index];
                if (nb.Visible && nb.CanFocus) nb.Focus();
                // If focus could not move to the nav button but the page still holds it,
                // ActiveControl is cleared.
                if (!nb.Focused && _sections[index].ContainsFocus)
                    ActiveControl = null;
            }
            if (index >= 0 && index < _sections.Count)
                NoMnemonics(_sections[index]);

            FitNavButtons();

            // Deferred so the page's geometry is final.
            if (IsHandleCreated && Visible)
                BeginInvoke((Action)(() => LogSectionDiag(index)));
        }


        private void RefreshServiceList(int selectIndex)
        {
            BeginInvokeApplyState();
            // The list is rebuilt from _services each time. A selectIndex of -1 or one out of
            // range leaves nothing selected.
            lstServices.Items.Clear();
            foreach (var x in _services)
                lstServices.Items.Add(x.Name + WorkspaceSuffix(x.WorkspaceId)
                    + (x.LocalOnly ? L.T("   🖥 خاصة بهذا الجهاز") : ""));
            if (selectIndex >= 0 && selectIndex < lstServices.Items.Count)
                lstServices.SelectedIndex = selectIndex;
            // The workspace list is repainted because its drawing may depend on the services just
            // changed.
            if (lstWorkspaces != null) lstWorkspaces.Invalidate();
        }

        private void MoveSelected(int delta)
        {
            int i = lstServices.SelectedIndex, j = i + delta;
            // Swaps the row with its neighbour. Out-of-range moves do nothing, for example moving
            // the first row up.
            if (i < 0 || j < 0 || j >= _services.Count) return;
            var item = _services[i];
            _services[i] = _services[j];
            _services[j] = item;
            RefreshServiceList(j);
            ShowNeighbors(lstServices, j);
        }

        private void ShowServiceRowMenu(Point at)
        {
            int i = lstServices.SelectedIndex;
            // The menu opens only when the right-click lands on the selected row.
            if (i < 0 || i >= _services.Count || lstServices.IndexFromPoint(at) != i) return;

            var menu = new ContextMenuStrip { RightToLeft = L.RightToLeft };
            menu.Items.Add(L.T("تعديل..."), null, (s, e) => EditSelected());
            menu.Items.Add(new ToolStripSeparator());
            var up = menu.Items.Add("▲  " + L.T("رفع"), null, (s, e) => MoveSelected(-1));
            var down = menu.Items.Add("▼  " + L.T("تنزيل"), null, (s, e) => MoveSelected(1));
            up.Enabled = i > 0;
            down.Enabled = i < _services.Count - 1;
            // The hide-or-show entry appears only outside team mode while team sync is on in the
            // form.
            if (!_teamMode && _teamOnInForm)
            {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(L.T("إخفاء أو إظهار على هذا الجهاز"), null,
                    (s, e) => ToggleHiddenSelected());
            }
            menu.Items.Add(new ToolStripSeparator());
            var toggle = new ToolStripMenuItem(L.T("إيقاف مؤقت عند عدم الاستخدام"))
            {
                Checked = _services[i].CanPause()
            };
            toggle.Click += (s, e) =>
            {
                // Uses the index captured when the menu opened. The service is replaced by a
                // changed clone rather than modified in place, and pausing a WhatsApp service
                // needs confirmation.
                var item = _services[i];
                bool pause = !item.CanPause();
                if (pause && item.IsWhatsApp() &&
                    !AddServiceForm.ConfirmWhatsAppPause(this))
                    return;
                var c = item.Clone();
                c.SetPause(pause);
                _services[i] = c;
                RefreshServiceList(i);
            };
            menu.Items.Add(toggle);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(L.T("حذف"), null, (s, e) => DeleteSelected());

            // Disposal is queued with BeginInvoke so the menu is not disposed inside its own
            // Closed handler.
            menu.Closed += (s, e) => BeginInvoke((Action)menu.Dispose);
            ThemeManager.ApplyToMenu(menu, ThemeManager.Current);
            menu.Show(lstServices, at);
        }

        // Scrolls so the rows next to the moved one stay in view.
        private static void ShowNeighbors(ListBox lst, int i)
        {
            if (lst == null || i < 0 || i >= lst.Items.Count || lst.ItemHeight <= 0) return;
            // Example: with 20 items, 5 visible rows, TopIndex 0 and i = 6, the top becomes
            // min(max(0, 15), 6 + 2 - 5) = 3. Rows 3 to 7 are then shown, which includes 5, 6 and
            // 7.
            int visible = Math.Max(1, lst.ClientSize.Height / lst.ItemHeight);
            int top = lst.TopIndex;
            if (i - 1 < top) top = Math.Max(0, i - 1);
            if (i + 1 > top + visible - 1)
                top = Math.Min(Math.Max(0, lst.Items.Count - visible), i + 2 - visible);
            if (top != lst.TopIndex) lst.TopIndex = Math.Max(0, top);
        }

        private void AddNew()
        {
            // The free license allows two services that are not hidden on this device. With two
            // visible services, adding is blocked and the upgrade form is shown.
            if (LicenseManager.IsFree && _services.Count(x => !IsHiddenHere(x)) >= 2)
            {
                UpgradeForm.ShowFor(this, L.T("الرخصة المجانية تسمح بخدمتين فقط."));
                return;
            }
            using (var dlg = new AddServiceForm())
            {
                // New services default to local-only when editing device values with team sync on
                // and services in the synced set.
                dlg.DefaultLocalOnly = !_teamMode && _teamOnInForm &&
                    _syncState.Contains("services");
                dlg.TeamMode = _teamMode;
                dlg.ShowScope = !_teamMode && _teamOnInForm;
                dlg.SetSections(_settings.Workspaces, null);
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Result != null)
                {
                    _services.Add(dlg.Result);
                    RefreshServiceList(_services.Count - 1);
                }
            }
        }

        private void EditSelected()
        {
            int i = lstServices.SelectedIndex;
            if (i < 0) return;
            using (var dlg = new AddServiceForm(_services[i]))
            {
                dlg.TeamMode = _teamMode;
                dlg.ShowScope = !_teamMode && _teamOnInForm;
                // The add-service dialog gets the service's workspace ids so its existing sections
                // are preselected.
                dlg.SetSections(_settings.Workspaces, _services[i].AllWorkspaceIds());
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Result != null)
                {
                    _services[i] = dlg.Result;
                    RefreshServiceList(i);
                }
            }
        }

        private void DeleteSelected()
        {
            int i = lstServices.SelectedIndex;
            if (i < 0) return;
            // A shared service is not deleted here; it can only be hidden
            // on this device.
            if (!_teamMode && SharedNow("services") && !_services[i].LocalOnly)
            {
                if (MessageBox.Show(this, L.F("هذه الخدمة مشتركة مع الفريق، وحذفها يحذفها من كل الأجهزة.\nللحذف من الفريق استخدم تبويب «الفريق» في الإعدادات.\n\nهل تريد إخفاء \"{0}\" من هذا الجهاز فقط؟", _services[i].Name),
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk,
                        MessageBoxDefaultButton.Button1, L.MsgOptions) == DialogResult.Yes
                    && !IsHiddenHere(_services[i]))
                    ToggleHiddenSelected();
                return;
            }
            if (MessageBox.Show(this, L.F("حذف الخدمة \"{0}\" من القائمة؟", _services[i].Name),
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2, L.MsgOptions) != DialogResult.Yes) return;
            _services.RemoveAt(i);
            // Selects the same position, or the new last row. An emptied list gives -1, which
            // selects nothing.
            RefreshServiceList(Math.Min(i, _services.Count - 1));
        }
    }
}
