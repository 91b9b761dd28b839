/*
 * Keeps the saved-text (quick reply) list, merges it with a team list, and sends it as JSON to
 * every WebView2 page so an injected script can offer entries while typing. Any change to
 * `_quickReplies` goes through `QuickReplyStore.Normalize`, is saved, and is then pushed to all
 * views; a page can also ask for the list again with a web message. The same partial class handles
 * keyboard shortcuts, quick search across services, per-service zoom saved on the service, and
 * drag reordering of sidebar buttons. These parts share `_services`, `_views`, `_activeId`,
 * `_locked` and the drag fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Forms;
using TelmeTor.Models;
using TelmeTor.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelmeTor
{
    /// <summary>
    /// <para><b>وحدة النصوص المحفوظة (Quick Replies)</b>: حفظ النصوص المطوّلة
    /// وإدراجها بكلمة استدعاء في مربع الكتابة (قائمة بأسلوب الإكمال التلقائي).</para>
    /// <para>اختصارات لوحة المفاتيح، والبحث السريع بين الخدمات، والتكبير لكل خدمة،
    /// وترتيب أزرار الشريط بالسحب.</para>
    /// </summary>
    partial class MainForm
    {
        // ---------------------------------------------------------------- قائمة النصوص المحفوظة

        private void SetQuickRepliesFromSettings(List<QuickReply> replies)
        {
            // A null list leaves the current replies untouched, with nothing saved or pushed.
            if (replies == null)
            {
                return;
            }
            // Works on `Clone` results rather than the caller's objects, so later edits in the
            // settings dialog do not reach `_quickReplies` directly.
            _quickReplies = QuickReplyStore.Normalize(replies.Select(r => r.Clone()));
            // A failed save is only logged; the in-memory list is still replaced and pushed to the
            // pages.
            try { QuickReplyStore.Save(_quickReplies); }
            catch (Exception ex) { AppLog.Error("SaveQuickReplies", ex); }
            PushQuickRepliesToAllViews();
        }

        // ------------------------------------------------------------------ دمج مع الفريق

        // قائمة الفريق أولاً، ثم النصوص المحلية فقط التي ليست في قائمة الفريق.
        private void ApplyTeamQuickReplies(List<QuickReply> remote)
        {
            if (remote == null)
            {
                return;
            }
            // Null team entries are skipped, and each kept entry is cloned and marked as not
            // local-only, so it counts as a team item from then on.
            var shared = remote.Where(r => r != null)
                .Select(r => { var c = r.Clone(); c.LocalOnly = false; return c; }).ToList();
            var sharedIds = new HashSet<string>(shared.Select(r => r.Id));
            // Only local-only entries whose Id is absent from the team list survive; local entries
            // not marked local-only are dropped, because the team list takes their place.
            // Survivors keep their previous relative order.
            var keptLocal = (_quickReplies ?? new List<QuickReply>()).Where(r => r.LocalOnly && !sharedIds.Contains(r.Id))
                .OrderBy(r => r.Order).Select(r => r.Clone()).ToList();
            var combined = shared.Concat(keptLocal).ToList();
            // Renumbers the merged list: for example, two team items and one local item get orders
            // 0, 1 and 2, with team items first.
            for (int i = 0; i < combined.Count; i++)
            {
                combined[i].Order = i;
            }
            _quickReplies = QuickReplyStore.Normalize(combined);
            try { QuickReplyStore.Save(_quickReplies); }
            catch (Exception ex) { AppLog.Error("SaveQuickReplies (team)", ex); }
            PushQuickRepliesToAllViews();
        }

        // ---------------------------------------------------------------- الواجهة

        private void CreateQuickReplyUi()
        {
            // زر في الشريط السفلي (حفظ النص المحدد)
            btnQuickReply = new Button
            {
                Cursor = Cursors.Hand,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(CopyIconFont, 16f),
                Size = new Size(56, 56),
                Text = "\uE77F",
                UseVisualStyleBackColor = false
            };
            btnQuickReply.FlatAppearance.BorderSize = 0;
            // The sidebar button, the bar button and Ctrl+Shift+S all call the same save routine.
            btnQuickReply.Click += (s, e) => SaveSelectionAsQuickReply();
            panelSidebarBottom.Controls.Add(btnQuickReply);
            _tip.SetToolTip(btnQuickReply, L.T("حفظ النص المحدد في النصوص المحفوظة (Ctrl+Shift+S)"));

            // شريط في أعلى المحتوى
            _qrBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = DpiHelper.S(32),
                RightToLeft = L.RightToLeft
            };
            // Reuses the shared bar-button setup, then turns off auto-size so the icon button gets
            // a fixed width scaled by `DpiHelper`.
            _qrBarSave = MakeBarButton("\uE77F", (s, e) => SaveSelectionAsQuickReply());
            _qrBarSave.Font = new Font(CopyIconFont, 12f);
            _qrBarSave.AutoSize = false;
            _qrBarSave.Padding = Padding.Empty;
            _qrBarSave.Width = DpiHelper.S(44);
            _qrBarManage = MakeBarButton(L.T("النصوص المحفوظة..."), (s, e) => OpenQuickRepliesSettings());
            _qrBarHint = new Label
            {
                Dock = DockStyle.Fill,
                Text = L.T("اكتب / أو \\ في مربع الكتابة لإدراج نص محفوظ"),
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 10, 0),
                Font = new Font("Segoe UI", 9f)
            };
            _tip.SetToolTip(_qrBarSave, L.T("حفظ النص المحدد في النصوص المحفوظة (Ctrl+Shift+S)"));
            // Docking runs from the last control added, so the hint added first fills what the
            // buttons leave.
            _qrBar.Controls.Add(_qrBarHint);
            _qrBar.Controls.Add(_qrBarManage);
            _qrBar.Controls.Add(_qrBarSave);
            panelContent.Controls.Add(_qrBar);
            // WinForms docks controls in reverse z-order, so sending the bar to the back lets it
            // claim the top strip before other docked content in `panelContent`.
            _qrBar.SendToBack();
            // الشريط دائماً في الأعلى فوق أي عنصر يُضاف لاحقاً
            panelContent.ControlAdded += (s, e) =>
            {
                // Each control added later would otherwise dock ahead of the bar, so the bar is
                // sent back again. The bar itself and a disposed bar are skipped.
                if (!ReferenceEquals(e.Control, _qrBar) && _qrBar != null && !_qrBar.IsDisposed)
                {
                    _qrBar.SendToBack();
                }
            };
        }

        /// <summary>
        /// Builds a flat, borderless button docked to the right that sizes itself to its text, and
        /// attaches the caller's click handler.
        /// </summary>
        private Button MakeBarButton(string text, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text,
                Dock = DockStyle.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Padding = new Padding(8, 0, 8, 0),
                Font = new Font("Segoe UI", 9f),
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += onClick;
            return b;
        }

        private void ApplyQuickReplyTheme(Theme t)
        {
            // Does nothing if the quick-reply UI has not been created yet.
            if (_qrBar == null)
            {
                return;
            }
            _qrBar.BackColor = t.SidebarBottomBack;
            _qrBarHint.BackColor = t.SidebarBottomBack;
            _qrBarHint.ForeColor = t.ContentFore;
            foreach (var b in new[] { _qrBarSave, _qrBarManage })
            {
                b.BackColor = t.SidebarBottomBack;
                b.ForeColor = t.SidebarFore;
                b.FlatAppearance.MouseOverBackColor = t.HoverBack;
                b.FlatAppearance.MouseDownBackColor = t.SelectedBack;
            }
        }

        // فتح الإعدادات مباشرة على قسم النصوص المحفوظة
        private void OpenQuickRepliesSettings()
        {
            // No dialog opens while the window is locked.
            if (_locked)
            {
                return;
            }
            // The dialog gets the live settings, services and replies, and `StartSection` opens it
            // on the saved-text section. The language-restart prompt runs after the dialog closes.
            using (var f = new SettingsForm(_settings, _services, _quickReplies))
            {
                f.StatusText = BuildStatusText();
                f.StartSection = "النصوص المحفوظة";
                RunSettingsDialog(f);
            }
            PromptLanguageRestartIfChanged();
        }

        // -------------------------------------------------------------------- النص المحدد

        private async Task<string> GetActiveSelectionAsync()
        {
            // Returns an empty string when there is no active service, its view is not found, or
            // its CoreWebView2 is not initialized yet.
            if (_activeId == null || !_views.TryGetValue(_activeId, out WebView2 view) || view.CoreWebView2 == null)
            {
                return "";
            }
            try
            {
                // `ExecuteScriptAsync` returns the script result as JSON text. `JsonToString`
                // turns a JSON string literal into text; any other result becomes null and then
                // "". A script failure also yields "".
                return JsonToString(await view.CoreWebView2.ExecuteScriptAsync(SelectionJs)) ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static string JsonToString(string json)
        {
            // Only JSON string literals are decoded; the JSON null, numbers and objects return
            // null. For example, the literal "a\nb" decodes to "a", a newline, then "b".
            if (string.IsNullOrEmpty(json) || json == "null" || !json.StartsWith("\""))
            {
                return null;
            }
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return new DataContractJsonSerializer(typeof(string)).ReadObject(ms) as string;
                }
            }
            catch
            {
                return null;
            }
        }

        // ---------------------------------------------------------------- حفظ / إدراج

        private async void SaveSelectionAsQuickReply()
        {
            // `_qrDialogOpen` blocks a second save, for example from a repeated Ctrl+Shift+S
            // press, while the first one is awaiting the selection or showing the editor.
            if (_locked || _qrDialogOpen)
            {
                return;
            }
            // Set before the first await so the guard already holds during the script call. The
            // `finally` clears it on every exit, including the early returns.
            _qrDialogOpen = true;
            try
            {
                string selection = (await GetActiveSelectionAsync()).Trim();
                // The window can be locked while the selection is being fetched, so the lock is
                // checked again after the await.
                if (_locked)
                {
                    return; // قُفل أثناء جلب النص
                }
                // On the free license the limit is three entries: with three saved, the next
                // attempt shows the upgrade form instead of the editor.
                if (LicenseManager.IsFree && _quickReplies.Count >= 3)
                {
                    UpgradeForm.ShowFor(this, L.T("الرخصة المجانية تسمح بـ 3 نصوص محفوظة فقط."));
                    return;
                }
                // Opens the editor for a new entry with the trimmed selection as its starting
                // text. The last argument is true only when a team is configured and the settings
                // sync replies.
                using (var f = new QuickReplyEditForm(null, _services, selection, TeamConfigured() && _settings.SyncsTeam("replies")))
                {
                    if (f.ShowDialog(this) != DialogResult.OK || f.Result == null)
                    {
                        return;
                    }
                    // Appends after the highest existing Order rather than at the count: orders 0,
                    // 1 and 5 give 6, and an empty list gives 0.
                    f.Result.Order = _quickReplies.Count == 0 ? 0 : _quickReplies.Max(x => x.Order) + 1;
                    _quickReplies.Add(f.Result);
                    SaveQuickReplies();
                }
                // Shown only on a successful save; the early returns above skip it.
                ShowTipOnce("quick-reply-saved", L.T("تم الحفظ في النصوص المحفوظة. لإدراجه: اكتب / أو \\ ثم جزءاً من اسمه أو كلمة الاستدعاء في مربع الكتابة، ثم Enter."));
            }
            catch (Exception ex)
            {
                // Failures are logged only, with no message to the user.
                AppLog.Error("SaveSelectionAsQuickReply", ex);
            }
            finally
            {
                _qrDialogOpen = false;
            }
        }

        // Ctrl+Shift+S: حفظ النص المحدد
        private bool HandleQuickReplyShortcut(Keys keyData)
        {
            // Needs exactly Ctrl+Shift+S; an extra Alt makes it fail to match.
            if (keyData != (Keys.S | Keys.Shift | Keys.Control))
            {
                return false;
            }
            // `BeginInvoke` runs the save after key processing returns. Returning true marks the
            // key as handled so the page does not receive it.
            BeginInvoke(new Action(SaveSelectionAsQuickReply));
            return true;
        }

        // ------------------------------------------------------------------ قنوات النص

        private string QuickRepliesJsonFor(string serviceId)
        {
            // Sends only entries whose `AppliesTo` accepts this service, sorted by Order. Null
            // title, shortcut or text become "" so the page script always gets strings. The header
            // text and RTL flag follow the current UI language.
            var env = new QuickReplyEnvelope
            {
                Items = (_quickReplies ?? new List<QuickReply>())
                    .Where(r => r.AppliesTo(serviceId))
                    .OrderBy(r => r.Order)
                    .Select(r => new QuickReplyDto { T = r.Title ?? "", S = r.Shortcut ?? "", X = r.Text ?? "" })
                    .ToList(),
                Header = L.T("النصوص المحفوظة — ↑↓ للتنقل، Enter للإدراج، Esc للإغلاق"),
                Rtl = L.Rtl
            };
            using (var ms = new MemoryStream())
            {
                // The envelope is serialized to UTF-8 JSON text, which `PostWebMessageAsJson`
                // delivers to the page as a parsed object.
                new DataContractJsonSerializer(typeof(QuickReplyEnvelope)).WriteObject(ms, env);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private void PushQuickRepliesTo(WebView2 view, string serviceId)
        {
            try
            {
                // Views that are disposed or not initialized, or a null service id, are skipped
                // silently; any other error is logged.
                if (view == null || view.IsDisposed || view.CoreWebView2 == null || serviceId == null)
                {
                    return;
                }
                view.CoreWebView2.PostWebMessageAsJson(QuickRepliesJsonFor(serviceId));
            }
            catch (Exception ex)
            {
                AppLog.Error("PushQuickReplies", ex);
            }
        }

        private void PushQuickRepliesToAllViews()
        {
            // Loops over a snapshot of `_views`, so changes to the dictionary during a push do not
            // break the loop.
            foreach (var kv in _views.ToList())
            {
                PushQuickRepliesTo(kv.Value, kv.Key);
            }
        }

        private async Task AttachQuickReplies(WebView2 view, ServiceItem svc)
        {
            try
            {
                // Registers the script for every document the view creates from now on. A failure
                // is ignored, and the message handler is attached anyway.
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(QuickReplyJs);
            }
            catch
            {
            }
            string serviceId = svc.Id;
            // The handler keeps this view and service id. When the page sends the request message,
            // it gets the current list filtered for that service.
            view.CoreWebView2.WebMessageReceived += (s, e) =>
            {
                string msg = null;
                try
                {
                    // A non-string message throws here; `msg` stays null and the message is
                    // ignored like any other unknown message.
                    msg = e.TryGetWebMessageAsString();
                }
                catch
                {
                }
                if (msg != "asphub:qr:need")
                {
                    return;
                }
                // إعادة الإرسال لا تتأثر بقفل النافذة
                PushQuickRepliesTo(view, serviceId);
            };
        }

        // ------------------------------------------------------------------ الاختصارات

        private bool HandleShortcutKeys(Keys keyData)
        {
            // Separates the key code from the modifier bits so each check below can test modifiers
            // on its own.
            Keys key = keyData & Keys.KeyCode;
            bool ctrl = (keyData & Keys.Control) == Keys.Control;
            bool shift = (keyData & Keys.Shift) == Keys.Shift;
            // Any combination that includes Alt passes through unhandled.
            if ((keyData & Keys.Alt) == Keys.Alt)
            {
                return false;
            }
            // Ctrl+1..9: الخدمة المعروضة بالترتيب
            if (ctrl && !shift && key >= Keys.D1 && key <= Keys.D9)
            {
                // Ctrl+1 selects index 0 and Ctrl+9 selects index 8. An index beyond the shown
                // services is ignored, but the key still counts as handled.
                SelectShownByIndex(key - Keys.D1);
                return true;
            }
            if (ctrl && !shift && key >= Keys.NumPad1 && key <= Keys.NumPad9)
            {
                SelectShownByIndex(key - Keys.NumPad1);
                return true;
            }
            // Ctrl+Tab / Ctrl+Shift+Tab: الخدمة التالية / السابقة
            if (ctrl && key == Keys.Tab)
            {
                // Ctrl+Shift+Tab moves back one service; Ctrl+Tab moves forward.
                SelectRelative(shift ? -1 : 1);
                return true;
            }
            // Ctrl+Shift+K: البحث السريع
            if (ctrl && shift && key == Keys.K)
            {
                OpenQuickSearch();
                return true;
            }
            // Plus on either the main row or the numpad zooms in by 0.1, and minus zooms out by
            // 0.1.
            if (ctrl && (key == Keys.Oemplus || key == Keys.Add))
            {
                ZoomActive(0.1);
                return true;
            }
            if (ctrl && (key == Keys.OemMinus || key == Keys.Subtract))
            {
                ZoomActive(-0.1);
                return true;
            }
            if (ctrl && (key == Keys.D0 || key == Keys.NumPad0))
            {
                // Ctrl+0 resets zoom to 100%.
                ZoomActive(0d);
                return true;
            }
            // F5: إعادة تحميل الخدمة النشطة
            if (!ctrl && !shift && key == Keys.F5)
            {
                // F5 is consumed even when there is no loaded view to reload.
                if (_activeId != null && _views.TryGetValue(_activeId, out WebView2 view) && view.CoreWebView2 != null)
                {
                    view.CoreWebView2.Reload();
                }
                return true;
            }
            return false;
        }

        private List<ServiceItem> ShownServices()
        {
            // Keeps the `_services` order, which is the order that Ctrl+digit counts in.
            return _services.Where(IsServiceShown).ToList();
        }

        private void SelectShownByIndex(int index)
        {
            List<ServiceItem> shown = ShownServices();
            if (index >= 0 && index < shown.Count)
            {
                SelectService(shown[index].Id);
            }
        }

        private void SelectRelative(int delta)
        {
            List<ServiceItem> shown = ShownServices();
            if (shown.Count == 0)
            {
                return;
            }
            int current = shown.FindIndex(x => x.Id == _activeId);
            // The double modulo wraps in both directions: with 4 shown and the current at 0, a
            // delta of -1 gives 3. If the active service is not shown, index 0 is chosen without
            // applying the delta.
            int next = ((current < 0 ? 0 : current + delta) % shown.Count + shown.Count) % shown.Count;
            SelectService(shown[next].Id);
        }

        // ------------------------------------------------------------------ البحث السريع

        private void OpenQuickSearch()
        {
            // Lists every allowed service, not only the shown ones, so the search can jump to
            // another workspace.
            List<ServiceItem> allowed = _services.Where(IsServiceAllowed).ToList();
            Func<ServiceItem, string> describe = s =>
            {
                string extra = "";
                // Builds the suffix shown beside each name: the names of the service's workspaces,
                // joined with the localized separator, then an unread count in parentheses when
                // above zero. Ids with no matching workspace are dropped.
                List<string> workspaceNames = s.AllWorkspaceIds()
                    .Select(id => _settings.Workspaces.FirstOrDefault(w => w.Id == id))
                    .Where(w => w != null)
                    .Select(w => w.Name)
                    .ToList();
                if (workspaceNames.Count > 0)
                {
                    extra = extra + "   —   " + string.Join(L.T("، "), workspaceNames);
                }
                if (_unread.TryGetValue(s.Id, out int unread) && unread > 0)
                {
                    extra = extra + "   (" + unread + ")";
                }
                return extra;
            };
            using (var f = new QuickSearchForm(allowed, describe))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.SelectedServiceId == null)
                {
                    return;
                }
                // Looks the picked id up again and stops if no service has it anymore.
                ServiceItem picked = _services.FirstOrDefault(x => x.Id == f.SelectedServiceId);
                if (picked == null)
                {
                    return;
                }
                // الانتقال إلى مساحة العمل الخاصة بالخدمة إن لم تكن فيها
                if (!IsInActiveWorkspace(picked))
                {
                    // Switches to the service's own `WorkspaceId`, saves the settings, and
                    // rebuilds the sidebar before selecting, so the service is in the active
                    // workspace when it is selected.
                    _settings.ActiveWorkspaceId = picked.WorkspaceId;
                    SaveSettings();
                    BuildSidebar();
                    UpdateWorkspaceBar();
                }
                SelectService(picked.Id);
            }
        }

        // ------------------------------------------------------------------ التكبير

        // يطبّق التكبير المحفوظ لهذه الخدمة ويحفظ أي تغيير لاحق في التكبير.
        private void AttachZoom(WebView2 view, string serviceId)
        {
            ServiceItem svc = _services.FirstOrDefault(x => x.Id == serviceId);
            // A Zoom of 0 or less means no zoom is saved, and the view keeps its default.
            if (svc != null && svc.Zoom > 0d)
            {
                view.ZoomFactor = svc.Zoom;
            }
            // Every zoom change on this view, including those from `ZoomService`, lands here and
            // is written to the service.
            view.ZoomFactorChanged += (s, e) =>
            {
                ServiceItem changed = _services.FirstOrDefault(x => x.Id == serviceId);
                // Ignores changes after the service was removed or the view was disposed.
                if (changed == null || view.IsDisposed)
                {
                    return;
                }
                // Rounds to two decimals and skips near-equal values, so 1.1000000001 compared
                // with a saved 1.1 causes no write.
                double newZoom = Math.Round(view.ZoomFactor, 2);
                if (Math.Abs(changed.Zoom - newZoom) < 0.001)
                {
                    return;
                }
                changed.Zoom = newZoom;
                SaveServices();
            };
        }

        private void ZoomActive(double delta)
        {
            if (_activeId != null)
            {
                ZoomService(_activeId, delta);
            }
        }

        // delta == 0 يعني إعادة 100%
        private void ZoomService(string serviceId, double delta)
        {
            if (!_views.TryGetValue(serviceId, out WebView2 view))
            {
                return;
            }
            // Clamps between 0.25 and 5: 4.95 + 0.1 gives 5 and 0.3 - 0.1 gives 0.25. A delta of
            // exactly 0 means reset to 1.
            double target = delta == 0d ? 1d : Math.Max(0.25, Math.Min(5d, view.ZoomFactor + delta));
            view.ZoomFactor = target; // الحفظ يتم عبر ZoomFactorChanged
        }

        // عناصر التكبير في قائمة الخدمة
        private void AddZoomMenuItems(ContextMenuStrip menu, ServiceItem svc)
        {
            // The label shows the saved zoom as a percentage: a Zoom of 1.25 adds "(125%)", and no
            // saved zoom adds nothing.
            ToolStripMenuItem zoomItem = new ToolStripMenuItem(
                L.T("التكبير") + (svc.Zoom > 0d ? "  (" + Math.Round(svc.Zoom * 100d) + "%)" : ""));
            zoomItem.DropDownItems.Add(L.T("تكبير"), null, (s, e) => ZoomService(svc.Id, 0.1));
            zoomItem.DropDownItems.Add(L.T("تصغير"), null, (s, e) => ZoomService(svc.Id, -0.1));
            zoomItem.DropDownItems.Add(L.T("الحجم الأصلي (100%)"), null, (s, e) => ZoomService(svc.Id, 0d));
            // Disabled when the service has no view yet, because `ZoomService` returns early
            // without one.
            zoomItem.Enabled = _views.ContainsKey(svc.Id);
            menu.Items.Add(zoomItem);
        }

        // ------------------------------------------------------------------ السحب لترتيب الأزرار

        // يُفعَّل مرة واحدة عند الإنشاء
        private void EnableDragReorder()
        {
            // `DragOver` reorders buttons live while dragging, and a drop on the container saves
            // the new order.
            flowServices.AllowDrop = true;
            flowServices.DragOver += FlowServices_DragOver;
            flowServices.DragDrop += (s, e) => SaveSidebarOrder();
        }

        // يُنادى عند إنشاء كل زر
        private void AttachDragSource(ServiceButton btn)
        {
            // Buttons are drop targets too, because the pointer is usually over a button rather
            // than empty space in the panel.
            btn.AllowDrop = true;
            btn.DragOver += FlowServices_DragOver;
            btn.DragDrop += (s, e) => SaveSidebarOrder();
            btn.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                // Records where the left button went down; only this button may start a drag from
                // it.
                _dragStart = e.Location;
                _dragCandidate = btn;
            };
            btn.MouseMove += (s, e) =>
            {
                // Dragging needs the left button held since the press on this same button, and is
                // disabled while the window is locked.
                if (!ReferenceEquals(_dragCandidate, btn) || e.Button != MouseButtons.Left || _locked)
                {
                    return;
                }
                Size drag = SystemInformation.DragSize;
                // Movement within `SystemInformation.DragSize` is treated as a click, not a drag.
                if (Math.Abs(e.X - _dragStart.X) < drag.Width && Math.Abs(e.Y - _dragStart.Y) < drag.Height)
                {
                    return;
                }
                // The candidate is cleared before `DoDragDrop`, which returns only when the drag
                // ends. The order is then saved whether or not the drop landed, and the end time
                // feeds `ConsumeDragFlag`.
                _dragCandidate = null;
                btn.DoDragDrop(btn, DragDropEffects.Move);
                _dragEndedAt = DateTime.Now;
                SaveSidebarOrder();
            };
        }

        private void FlowServices_DragOver(object sender, DragEventArgs e)
        {
            // Only a `ServiceButton` payload is accepted; anything else shows the no-drop cursor.
            ServiceButton dragged = e.Data.GetData(typeof(ServiceButton)) as ServiceButton;
            if (dragged == null)
            {
                e.Effect = DragDropEffects.None;
                return;
            }
            e.Effect = DragDropEffects.Move;
            Point at = flowServices.PointToClient(new Point(e.X, e.Y));
            // Over empty space or over the dragged button itself, the order stays unchanged but
            // the move cursor remains.
            if (!(flowServices.GetChildAtPoint(at) is ServiceButton over) || ReferenceEquals(over, dragged))
            {
                return;
            }
            int target = flowServices.Controls.GetChildIndex(over);
            // Moves the dragged button to the hovered button's index, shifting the others, so the
            // panel reflows while the mouse moves.
            flowServices.Controls.SetChildIndex(dragged, target);
        }

        // يحفظ الترتيب اللحظي لأزرار الشريط: الأزرار المعروضة تأخذ الترتيب الجديد،
        // أما الأزرار غير المعروضة فتحتفظ بمواقعها السابقة.
        private void SaveSidebarOrder()
        {
            // The buttons' current child order in the panel is the new visual order.
            List<string> shownIds = flowServices.Controls.OfType<ServiceButton>()
                .Select(b => b.Service.Id).ToList();
            HashSet<string> shown = new HashSet<string>(shownIds);
            // For duplicate ids, the first service with that id is used.
            Dictionary<string, ServiceItem> byId = _services.GroupBy(x => x.Id)
                .ToDictionary(g => g.Key, g => g.First());
            Queue<string> queue = new Queue<string>(shownIds);
            List<ServiceItem> next = new List<ServiceItem>();
            foreach (ServiceItem s in _services)
            {
                // Each slot that holds a shown service takes the next id from the visual order,
                // while hidden services keep their slots. For example, A, B (hidden), C, D shown
                // as D, A, C becomes D, B, A, C.
                next.Add(shown.Contains(s.Id) && queue.Count > 0 ? byId[queue.Dequeue()] : s);
            }
            for (int i = 0; i < next.Count; i++)
            {
                // Rewrites Order to match the new list positions before saving.
                next[i].Order = i;
            }
            _services = next;
            SaveServices();
        }

        // يمنع فتح قائمة الخدمة إثر تحريك زر بالسحب
        private bool ConsumeDragFlag()
        {
            // True when a drag ended less than 400 ms ago. The reset makes only the first check
            // after a drag return true.
            bool dragged = (DateTime.Now - _dragEndedAt).TotalMilliseconds < 400d;
            _dragEndedAt = DateTime.MinValue;
            return dragged;
        }
    }
}
