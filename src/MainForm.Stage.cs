using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    /// <summary>The pages, the sidebar, the sections, the unread counts and the page buttons.</summary>
    public partial class MainForm : Form
    {
        // ---- pages ----

        /// <summary>A new, empty page for the service, filling the content area.</summary>
        private WebView2 CreateViewControl(ServiceItem svc)
        {
            var view = new WebView2 { Dock = DockStyle.Fill, Visible = false };
            _views[svc.Id] = view;
            panelContent.Controls.Add(view);
            return view;
        }

        /// <summary>Loads the service's page in the background, unless it has one.</summary>
        private async Task EnsureViewAsync(ServiceItem svc)
        {
            if (svc == null || _views.ContainsKey(svc.Id)) return;
            WebView2 view = CreateViewControl(svc);
            view.Visible = svc.Id == _activeId;
            try { await InitWebView(view, svc); }
            catch (Exception ex) { AppLog.Error("EnsureView " + svc.Name, ex); }
        }

        /// <summary>Loads every allowed service, in every section, so messages arrive for all of them.</summary>
        private async void PreloadAllServices()
        {
            foreach (ServiceItem svc in _services.OrderBy(x => x.Order).ToList())
            {
                if (IsDisposed) return;
                if (IsServiceAllowed(svc) && ShouldPreload(svc) && !_hibernated.Contains(svc.Id))
                    await EnsureViewAsync(svc);
            }
        }

        // ---- sidebar ----

        /// <summary>Rebuilds the sidebar's buttons for the services shown, in their order.</summary>
        private void BuildSidebar()
        {
            flowServices.SuspendLayout();
            foreach (ServiceButton old in _buttons.Values)
            {
                flowServices.Controls.Remove(old);
                old.Dispose();
            }
            _buttons.Clear();
            bool left = panelSidebar.Dock != DockStyle.Right;
            int size = GetButtonSize();
            foreach (ServiceItem svc in _services.Where(IsServiceShown).OrderBy(x => x.Order))
            {
                var btn = new ServiceButton(svc) { Selected = svc.Id == _activeId, IndicatorOnLeft = left };
                btn.SetButtonSize(size);
                _tip.SetToolTip(btn, svc.Name);
                string id = svc.Id;
                btn.MouseClick += (s, e) =>
                {
                    if (e.Button == MouseButtons.Left) SelectService(id);
                    else if (e.Button == MouseButtons.Right && !ConsumeDragFlag()) ShowServiceMenu(btn);
                };
                flowServices.Controls.Add(btn);
                _buttons[id] = btn;
                OnButtonCreated(btn);
            }
            flowServices.ResumeLayout(true);
            lblEmpty.Visible = _services.Count == 0;
            LayoutServicesScroll();
            FitSidebarBottom();
        }

        // ---- sections (workspaces) ----

        /// <summary>No section chosen shows every service; NoWorkspaceId shows those in none.</summary>
        private bool IsInActiveWorkspace(ServiceItem svc)
        {
            string active = _settings.ActiveWorkspaceId;
            if (string.IsNullOrEmpty(active)) return true;
            if (active == NoWorkspaceId) return svc.AllWorkspaceIds().Count == 0;
            return svc.InWorkspace(active);
        }

        private WorkspaceItem ActiveWorkspace()
        {
            return _settings.Workspaces == null ? null
                : _settings.Workspaces.FirstOrDefault(w => w.Id == _settings.ActiveWorkspaceId);
        }

        /// <summary>The service menu's "move to section" submenu, with a new section at its end.</summary>
        private void AddWorkspaceMenuItems(ContextMenuStrip menu, ServiceItem svc)
        {
            var sub = new ToolStripMenuItem(L.T("نقل إلى قسم"));
            foreach (WorkspaceItem ws in _settings.Workspaces ?? new List<WorkspaceItem>())
            {
                string wsId = ws.Id;
                sub.DropDownItems.Add(new ToolStripMenuItem(ws.Name, null, (s, e) => MoveServiceToWorkspace(svc.Id, wsId))
                    { Checked = svc.InWorkspace(wsId) });
            }
            sub.DropDownItems.Add(new ToolStripMenuItem(L.T("بدون قسم"), null, (s, e) => MoveServiceToWorkspace(svc.Id, null))
                { Checked = svc.AllWorkspaceIds().Count == 0 });
            sub.DropDownItems.Add(new ToolStripSeparator());
            sub.DropDownItems.Add(L.T("قسم جديد") + "...", null, (s, e) => NewWorkspaceFor(svc.Id));
            menu.Items.Add(sub);
        }

        private void MoveServiceToWorkspace(string serviceId, string workspaceId)
        {
            ServiceItem svc = _services.FirstOrDefault(x => x.Id == serviceId);
            if (svc == null) return;
            svc.MoveToWorkspace(workspaceId);
            SaveServices();
            BuildSidebar();
            UpdateWorkspaceBar();
            SelectFirstShownIfNeeded();
        }

        private void NewWorkspaceFor(string serviceId)
        {
            // Free licenses are sent to the upgrade prompt before the dialog opens, as in Settings.
            if (LicenseManager.IsFree) { UpgradeForm.ShowFor(this, L.T("الأقسام غير متوفرة في الرخصة المجانية.")); return; }
            if (_settings.Workspaces == null) _settings.Workspaces = new List<WorkspaceItem>();
            using (var form = new SectionEditForm(L.T("قسم جديد"), "", TeamConfigured(), false,
                _services, _settings.Workspaces, null))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                var ws = new WorkspaceItem { Id = WorkspaceItem.NewId(), Name = form.SectionName.Trim(), LocalOnly = form.LocalOnly };
                _settings.Workspaces.Add(ws);
                SaveSettings();
                foreach (ServiceItem s in _services)
                {
                    if (form.MoveOnlyIds.Contains(s.Id)) s.MoveToWorkspace(ws.Id);
                    else if (form.SelectedServiceIds.Contains(s.Id)) s.AddToWorkspace(ws.Id);
                }
            }
            MoveServiceToWorkspace(serviceId, _settings.Workspaces.Last().Id);
        }

        /// <summary>The button at the top of the sidebar that shows and switches the current section.</summary>
        private void CreateWorkspaceBar()
        {
            panelWorkspace = new Panel { Dock = DockStyle.Top, Height = DpiHelper.S(34), Visible = false };
            _workspaceFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            btnWorkspace = new Button
            {
                Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                Font = _workspaceFont, AutoEllipsis = true, UseMnemonic = false, UseVisualStyleBackColor = false
            };
            btnWorkspace.FlatAppearance.BorderSize = 0;
            btnWorkspace.Click += (s, e) => ShowWorkspaceMenu();
            panelWorkspace.Controls.Add(btnWorkspace);
            panelSidebar.Controls.Add(panelWorkspace);
            // Docked last, so it takes the top before the list fills the rest.
            panelWorkspace.SendToBack();
        }

        private void ShowWorkspaceMenu()
        {
            var menu = new ContextMenuStrip { RightToLeft = L.RightToLeft };
            Action<string, string> add = (id, name) =>
            {
                var item = new ToolStripMenuItem(name) { Checked = (_settings.ActiveWorkspaceId ?? "") == (id ?? "") };
                item.Click += (s, e) =>
                {
                    _settings.ActiveWorkspaceId = id;
                    SaveSettings();
                    BuildSidebar();
                    UpdateWorkspaceBar();
                    SelectFirstShownIfNeeded();
                };
                menu.Items.Add(item);
            };
            add(null, L.T("الكل"));
            foreach (WorkspaceItem ws in _settings.Workspaces ?? new List<WorkspaceItem>()) add(ws.Id, ws.Name);
            if (_services.Any(x => x.AllWorkspaceIds().Count == 0)) add(NoWorkspaceId, L.T("بدون قسم"));
            ThemeManager.ApplyToMenu(menu, ThemeManager.Current);
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            TrackMenu(menu);
            menu.Show(btnWorkspace, new Point(0, btnWorkspace.Height));
        }

        /// <summary>Shows the current section's name; red when another section has unread messages.</summary>
        private void UpdateWorkspaceBar()
        {
            if (panelWorkspace == null) return;
            bool any = _settings.Workspaces != null && _settings.Workspaces.Count > 0;
            panelWorkspace.Visible = any;
            if (any)
            {
                WorkspaceItem active = ActiveWorkspace();
                string name = active != null ? active.Name
                    : _settings.ActiveWorkspaceId == NoWorkspaceId ? L.T("بدون قسم") : L.T("الكل");
                btnWorkspace.Text = name + " ▾";
                _tip.SetToolTip(btnWorkspace, name);
                bool elsewhere = _services.Any(x => IsServiceAllowed(x) && !IsInActiveWorkspace(x) && BadgeCountFor(x.Id) > 0);
                btnWorkspace.ForeColor = elsewhere ? Color.FromArgb(239, 68, 68) : ThemeManager.Current.SidebarFore;
            }
            FitSidebarBottom();
        }

        private void ApplyWorkspaceBarTheme(Theme t)
        {
            if (panelWorkspace == null) return;
            panelWorkspace.BackColor = t.SidebarBack;
            btnWorkspace.BackColor = t.SidebarBack;
            btnWorkspace.FlatAppearance.MouseOverBackColor = t.HoverBack;
            btnWorkspace.FlatAppearance.MouseDownBackColor = t.SelectedBack;
            UpdateWorkspaceBar();
        }

        // ---- unread counts and the window title ----

        /// <summary>Follows the page title, where the services put their unread count.</summary>
        private void AttachUnreadTracking(WebView2 view, string id)
        {
            view.CoreWebView2.DocumentTitleChanged += (s, e) =>
            {
                if (view.IsDisposed || view.CoreWebView2 == null) return;
                int count = UnreadParser.Parse(view.CoreWebView2.DocumentTitle);
                int old;
                if (_unread.TryGetValue(id, out old) && old == count) return;
                _unread[id] = count;
                ServiceButton btn;
                if (_buttons.TryGetValue(id, out btn)) btn.UnreadCount = BadgeCountFor(id);
                UpdateUnreadTotals();
            };
        }

        /// <summary>The total of unread messages, shown on the tray icon's tip and the section button.</summary>
        private void UpdateUnreadTotals()
        {
            int total = _services.Where(x => IsServiceAllowed(x) && !x.ExcludeFromTotal).Sum(x => BadgeCountFor(x.Id));
            if (_tray != null) _tray.Text = total > 0 ? "TelmeTor (" + total + ")" : "TelmeTor";
            UpdateWorkspaceBar();
        }

        private void UpdateTitle()
        {
            ServiceItem svc = _services.FirstOrDefault(x => x.Id == _activeId);
            Text = svc == null ? AppTitle : AppTitle + " - " + svc.Name;
        }

        // ---- WhatsApp's "Get WhatsApp for Windows" banner ----

        private async Task AttachWaHideBanner(WebView2 view, ServiceItem svc)
        {
            if (view == null || view.CoreWebView2 == null || svc == null || !svc.IsWhatsApp()) return;
            try
            {
                _waHideBannerScriptIds[svc.Id] = await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    WaHideBannerJs(IsWaHideBannerEnabled()));
            }
            catch (Exception ex) { AppLog.Error("AttachWaHideBanner", ex); }
        }

        /// <summary>Applies the setting to every open WhatsApp page, without a restart.</summary>
        private async void ApplyWaHideBannerToAllViews()
        {
            string js = WaHideBannerJs(IsWaHideBannerEnabled());
            foreach (KeyValuePair<string, WebView2> kv in new List<KeyValuePair<string, WebView2>>(_views))
            {
                WebView2 view = kv.Value;
                string oldId;
                if (view == null || view.IsDisposed || view.CoreWebView2 == null) continue;
                if (!_waHideBannerScriptIds.TryGetValue(kv.Key, out oldId)) continue;
                try
                {
                    view.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(oldId);
                    _waHideBannerScriptIds[kv.Key] = await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(js);
                    await view.CoreWebView2.ExecuteScriptAsync(js);
                }
                catch { }
            }
        }

        // ---- the RealEstate button of a WhatsApp chat ----

        /// <summary>
        /// The chat header's button in WhatsApp pages, where the realestate: protocol is
        /// registered; a click opens the chat's phone in that program.
        /// </summary>
        private async Task AttachRealEstateButton(WebView2 view, ServiceItem svc)
        {
            if (view == null || view.CoreWebView2 == null || svc == null || !svc.IsWhatsApp()) return;
            try
            {
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(RealEstateFlagJs() + RealEstateChatJs + RealEstateButtonJs);
            }
            catch (Exception ex) { AppLog.Error("AttachRealEstateButton", ex); return; }
            string id = svc.Id;
            view.CoreWebView2.WebMessageReceived += (s, e) =>
            {
                string m = null;
                try { m = e.TryGetWebMessageAsString(); } catch { }
                if (m == null) return;
                if (m.StartsWith("telmetor:realestate:")) OpenRealEstate(m.Substring("telmetor:realestate:".Length));
                else if (m.StartsWith("telmetor:re-chat:") && id == _activeId)
                {
                    _reBarPhone = m.Substring("telmetor:re-chat:".Length);
                    UpdateRealEstateBarButton();
                }
            };
        }

        private void OpenRealEstate(string phone)
        {
            string digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length < 7 || !RealEstateButtonAllowed() || _reBarBusy) return;
            _reBarBusy = true;
            try { Process.Start(new ProcessStartInfo("realestate:" + digits) { UseShellExecute = true }); }
            catch (Exception ex) { AppLog.Error("RealEstate", ex); }
            finally { _reBarBusy = false; }
        }

        /// <summary>The same action in the bar above the page, for the open chat.</summary>
        private void CreateRealEstateBarButton()
        {
            if (_qrBar == null) return;
            _reBarBtn = MakeBarButton(L.T("سجلات RealEstate"), (s, e) => OpenRealEstate(_reBarPhone));
            _reBarBtn.Visible = false;
            _qrBar.Controls.Add(_reBarBtn);
        }

        private void UpdateRealEstateBarButton()
        {
            if (_reBarBtn == null) return;
            ServiceItem svc = _services.FirstOrDefault(x => x.Id == _activeId);
            string digits = new string((_reBarPhone ?? "").Where(char.IsDigit).ToArray());
            _reBarBtn.Visible = svc != null && svc.IsWhatsApp() && digits.Length >= 7 && RealEstateButtonAllowed();
        }

        /// <summary>Rechecks now and then, since the other program may be installed or removed meanwhile.</summary>
        private void StartRealEstateButtonTimer()
        {
            _realEstateBtnTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            _realEstateBtnTimer.Tick += (s, e) => UpdateRealEstateBarButton();
            _realEstateBtnTimer.Start();
        }
    }
}
