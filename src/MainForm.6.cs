/*
 * Keeps the main window in step with the license and with per-service settings. CheckLicense runs
 * the trial reminder banner, records trial and free-plan state in _settings, and rebuilds the
 * sidebar when the plan or the blocked set changes; EnforceAllowedServices then removes or
 * restores pages to match. Service pages live in _views, keyed by service id, and are matched to
 * _services and the sidebar tiles in _buttons. Around them sit per-service notification menus,
 * memory levels for the WebView2 pages, closing context menus when a page is clicked, and reading
 * account tags from open pages. Phone tails and account types are loaded lazily from one text file
 * and written back whenever either changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TelmeTor;

public partial class MainForm : Form
{
    /// <summary>
    /// Meant to be called repeatedly; each pass recomputes the banner, stored license markers,
    /// sidebar signature and free-plan notice from the current account and license, so calling it
    /// again with nothing changed shows and saves nothing new.
    /// </summary>
    private void CheckLicense()
    {
        // Nothing to update before the banner exists or after the form is disposed.
        if (_licBanner == null || IsDisposed) return;
        try
        {
            // Pick up changes to plans purchased online
            // while the app is running (e.g. the trial plan chosen during setup)
            // then refresh the sidebar.
            AccountService.RefreshAsync(false);

            // While an online check is still pending, the free-plan start time and the free-plan
            // notice below are held back, so a plan that is not yet confirmed doesn't record or
            // announce anything.
            bool needsCheck = LicenseManager.NeedsOnlineCheck(AccountService.Current);
            LicenseManager.Kind kind = LicenseManager.Current;
            int? left = LicenseManager.DaysLeft;

            // Banner only for the trial (the free plan does not expire).
            int step = 0; // reminder threshold to show
            // Days left map to the nearest threshold at or above them: 5 days gives step 7, 2
            // gives 3, and 1, 0 or a negative value gives 1; more than 7 days leaves step 0.
            if (kind == LicenseManager.Kind.Trial && left is int rem)
            {
                if (rem <= 1) step = 1;
                else if (rem <= 3) step = 3;
                else if (rem <= 7) step = 7;
            }
            // A trial with more than 7 days left clears the stored step, so later reminders start
            // again from the widest threshold.
            if (step == 0 && _settings.LicenseReminderStep != 0 && kind == LicenseManager.Kind.Trial)
            {
                // Trial outside the reminder window — reset any stored reminder.
                _settings.LicenseReminderStep = 0;
                try { SettingsStore.Save(_settings); } catch { }
            }
            // Shown when no step is stored or the new threshold is tighter than the stored one:
            // stored 7 and now 3 shows the banner, stored 3 and still 3 does not.
            bool showNow = step > 0 && (_settings.LicenseReminderStep == 0 || step < _settings.LicenseReminderStep);
            if (showNow)
            {
                _licBannerStep = step;
                // left has a value here because step is above zero only when left matched an int;
                // zero or fewer days uses the "ends today" text.
                _licLabel.Text = left!.Value <= 0
                    ? L.T("تنتهي تجربة TelmeTor اليوم.")
                    : L.F("تنتهي تجربة TelmeTor بعد {0} يوماً.", left.Value);
                // Logged only when the banner goes from hidden to shown, so repeated checks don't
                // repeat the log line.
                if (!_licBanner.Visible)
                    AppLog.Info("License: trial reminder (" + left.Value + " days left)");
            }
            _licBanner.Visible = showNow;

            // Remember which accounts have had the trial and since when the free plan applies.
            bool freeKind = kind == LicenseManager.Kind.Free;
            // With no key for the current account, the trial is not recorded for anyone.
            string freeAcctKey = AccountProfiles.Key(AccountService.Current);
            if (kind == LicenseManager.Kind.Trial && freeAcctKey != null)
            {
                _settings.LicenseTrialSeenFor ??= [];
                if (!_settings.LicenseTrialSeenFor.Contains(freeAcctKey))
                {
                    _settings.LicenseTrialSeenFor.Add(freeAcctKey);
                    try { SettingsStore.Save(_settings); } catch { }
                }
            }
            // The free-plan start is stamped once, from the license manager's date rather than the
            // local clock, and kept until the plan stops being free.
            if (freeKind && !needsCheck && _settings.LicenseFreeSinceTicks <= 0)
            {
                _settings.LicenseFreeSinceTicks = LicenseManager.TrustedToday.Ticks;
                try { SettingsStore.Save(_settings); } catch { }
            }
            // Leaving the free plan clears the stamp, so a later free period gets a new start
            // time.
            if (!freeKind && _settings.LicenseFreeSinceTicks > 0)
            {
                _settings.LicenseFreeSinceTicks = 0;
                try { SettingsStore.Save(_settings); } catch { }
            }

            // If plan type or the set of blocked services changes, sidebar needs to rebuild.
            string sig = LicenseManager.IsFree + "|" + (_services == null ? ""
                : string.Join(",", _services.Where(x => LicenseManager.IsBlocked(x, _services, _settings)).Select(x => x.Id)));
            // The first call only stores the signature; later calls rebuild when it differs, for
            // example "False|" becoming "True|a,b" after a downgrade that blocks services a and b.
            if (_licSig == null) _licSig = sig;
            else if (sig != _licSig)
            {
                _licSig = sig;
                AppLog.Info("License: sidebar rebuilt (" + sig + ")");
                BuildSidebar();
                UpdateWorkspaceBar();
                SelectFirstShownIfNeeded();
            }

            UpdateKeepBanner();

            // Once per account on the free plan: explain that the trial is over or was used before on this device.
            var acct = AccountService.Current;
            // Email is used first, then Name, then an empty string, so the value is null only when
            // no account is signed in.
            string? freeNoticeAcct = acct == null ? null : acct.Email ?? acct.Name ?? "";
            // Held back while the window is locked, the sign-in gate is up or another license
            // dialog is open, so it never stacks on another modal.
            if (freeKind && !needsCheck && freeNoticeAcct != null
                && _settings.LicenseFreeNoticeFor != freeNoticeAcct && !_locked && !SignInGateVisible && !_licDialogOpen)
            {
                // Saved before the dialog opens, so a check that runs while the message box is
                // showing sees the account as already notified.
                _settings.LicenseFreeNoticeFor = freeNoticeAcct;
                try { SettingsStore.Save(_settings); } catch { }
                AppLog.Info("License: free (trial ended) notice shown");
                // The flag stays set for the whole modal dialog and is cleared in finally even if
                // showing it throws.
                _licDialogOpen = true;
                try
                {
                    // wasTrial picks the "trial is over" text; otherwise the text says this device
                    // already used the trial.
                    bool wasTrial = _settings.LicenseTrialSeenFor != null
                        && _settings.LicenseTrialSeenFor.Contains(AccountProfiles.Key(acct) ?? "");
                    var r = MessageBox.Show(this,
                        (wasTrial
                           ? L.T("انتهت فترة التجربة.")
                           : L.T("هذا الجهاز استعمل فترة التجربة سابقاً، لذلك رخصة هذا الحساب مجانية."))
                        + "\n\n" + L.T("يمكنك الاشتراك الآن، أو المتابعة بالرخصة المجانية: خدمتان و3 نصوص محفوظة، بدون الميزات المدفوعة.")
                        + "\n\n" + L.T("هل تريد فتح صفحة الاشتراك؟"),
                        "TelmeTor", MessageBoxButtons.YesNo, MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1, L.MsgOptions);
                    // Only Yes opens the pricing page; No just continues on the free plan.
                    if (r == DialogResult.Yes) LicenseManager.OpenPricing();
                }
                finally { _licDialogOpen = false; }
            }
        }
        catch (Exception ex) { AppLog.Error("CheckLicense", ex); }
    }

    // Plan downgrade (fewer services allowed) — remove blocked tiles' pages on the fly.
    private async void EnforceAllowedServices()
    {
        // The keys are copied first because matching entries are removed from _views inside the
        // loop.
        foreach (string id in _views.Keys.ToList())
        {
            var svc = _services.FirstOrDefault(x => x.Id == id);
            // A page whose service no longer exists counts as not allowed and is removed too.
            if (svc == null || !IsServiceAllowed(svc))
            {
                // Order matters: the control leaves the panel and is disposed before its id leaves
                // _views, and OnViewRemoved runs last, once the page is gone.
                var v = _views[id];
                panelContent.Controls.Remove(v);
                v.Dispose();
                _views.Remove(id);
                OnViewRemoved(id);
            }
        }
        // Every allowed service also gets its page back (unless hibernated), so the sidebar and
        // the pages stay in sync after a plan change.
        foreach (var svc in _services.ToList())
        {
            // Hibernated services stay without a page; each restored page is awaited in turn, one
            // at a time.
            if (IsServiceAllowed(svc) && !_views.ContainsKey(svc.Id) && !_hibernated.Contains(svc.Id))
                await EnsureViewAsync(svc);
        }
    }

    /// <summary>
    /// The active service's page gets Normal and every other page gets Low. The first
    /// unsupported-type exception sets _memoryLevelUnsupported, and from then on every call returns
    /// at the first check.
    /// </summary>
    private void ApplyMemoryLevel(WebView2 view, string serviceId)
    {
        if (_memoryLevelUnsupported || view == null || view.IsDisposed || view.CoreWebView2 == null) return;
        try
        {
            var level = serviceId == _activeId
                ? CoreWebView2MemoryUsageTargetLevel.Normal
                : CoreWebView2MemoryUsageTargetLevel.Low;
            // Set only when the value differs, so repeated passes over all views make no needless
            // calls into the runtime.
            if (view.CoreWebView2.MemoryUsageTargetLevel != level)
                view.CoreWebView2.MemoryUsageTargetLevel = level;
        }
        catch (Exception ex) when (ex is NotImplementedException or InvalidCastException or NotSupportedException)
        {
            // Property is supported only in recent WebView2 versions. Older Wv2 Runtime aren't.
            // No need to retry.
            _memoryLevelUnsupported = true;
            // Logged once, since the flag above stops every later attempt.
            AppLog.Info("MemoryUsageTargetLevel غير مدعوم في نسخة WebView2 الحالية: " + ex.Message);
        }
        catch { }
    }

    /// <summary>
    /// Applies the level to each page in _views; needed after the active service changes, because
    /// each page's level depends on _activeId.
    /// </summary>
    private void ApplyMemoryLevels()
    {
        foreach (var pair in _views)
            ApplyMemoryLevel(pair.Value, pair.Key);
    }

    /// <summary>
    /// Each tracked menu is themed and kept in _openMenus until its Closed event removes it, so the
    /// list holds only menus still open.
    /// </summary>
    private void TrackMenu(ContextMenuStrip menu)
    {
        if (menu == null) return;
        ThemeManager.ApplyToMenu(menu, ThemeManager.Current);
        _openMenus.Add(menu);
        menu.Closed += (_, _) => _openMenus.Remove(menu);
    }

    /// <summary>
    /// Iterates a copy because Close raises Closed, which removes the menu from _openMenus during
    /// the loop.
    /// </summary>
    private void CloseOpenMenus()
    {
        foreach (var m in _openMenus.ToArray())
        {
            // Disposed or hidden menus are skipped; any error while closing is swallowed so the
            // other menus still close.
            try { if (!m.IsDisposed && m.Visible) m.Close(ToolStripDropDownCloseReason.AppClicked); }
            catch { }
        }
    }

    /// <summary>
    /// Adds the script to every new document in the page and listens for its mousedown message, so
    /// a click inside the page closes any open menu.
    /// </summary>
    private async Task AttachMenuCloser(WebView2 view)
    {
        // If adding the script fails, the message handler and focus handler are still attached.
        try { await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(MenuCloseJs); } catch { }
        view.CoreWebView2.WebMessageReceived += (_, e) =>
        {
            string? msg = null;
            try { msg = e.TryGetWebMessageAsString(); } catch { }
            // Closing is posted with BeginInvoke, so it runs after the message handler has
            // returned.
            if (msg == "asphub:mousedown" && _openMenus.Count > 0)
                BeginInvoke(new Action(CloseOpenMenus));
        };
        // Focus moving into a page also counts as activity outside the menu.
        view.GotFocus += (_, _) => { if (_openMenus.Count > 0) CloseOpenMenus(); };
    }

    /// <summary>
    /// Returns null when the service list isn't loaded, the id is null or no service matches.
    /// </summary>
    private ServiceItem? FindService(string? id) =>
        _services == null || id == null ? null : _services.FirstOrDefault(x => x.Id == id);

    // Tile id for the specified webpage.
    private string? ViewServiceId(WebView2 view)
    {
        // Reverse lookup by reference across _views; returns null once a page has been removed.
        foreach (var pair in _views)
            if (ReferenceEquals(pair.Value, view)) return pair.Key;
        return null;
    }

    // "Notifications for this service only" / "Mute sound for this service only" / "Temporarily mute" — tile settings.
    private bool IsServiceSilenced(ServiceItem? svc) =>
        svc != null && (svc.MuteNotifications || svc.IsTemporarilyMuted());

    // Notifications/sound arrive per webpage session; we use the service it belongs to.
    private bool ShouldBlockFor(string serviceId) => ShouldBlockNotifications() || IsServiceSilenced(FindService(serviceId));
    /// <summary>
    /// Sound is muted by the global setting, by Focus Mode, or by the service's own sound mute or
    /// temporary mute.
    /// </summary>
    private bool IsSoundMutedFor(string serviceId)
    {
        var svc = FindService(serviceId);
        return _settings.MuteSounds || IsFocusActive()           // Focus Mode = do-not-disturb, including the sound
            || (svc != null && (svc.MuteSound || svc.IsTemporarilyMuted()));
    }

    /// <summary>
    /// A hidden badge always reports 0; a service with no unread entry also reports 0.
    /// </summary>
    private int BadgeCountFor(string serviceId)
    {
        var svc = FindService(serviceId);
        if (svc != null && svc.HideBadge) return 0;
        return _unread.TryGetValue(serviceId, out var n) ? n : 0;
    }

    // A temporary mute ends once its time has passed; expired mutes are cleared here and saved.
    private void ExpireTemporaryMutes()
    {
        // Compared against local time, the same clock that MuteServiceUntil uses to store the end
        // time.
        if (_services == null) return;
        bool changed = false;
        foreach (var s in _services)
        {
            if (s.MuteUntilTicks > 0 && DateTime.Now.Ticks >= s.MuteUntilTicks)
            {
                s.MuteUntilTicks = 0;
                changed = true;
                // The tile is recomputed rather than just cleared, because the service can still
                // be silenced by MuteNotifications.
                if (_buttons.TryGetValue(s.Id, out var btn)) btn.NotificationsMuted = IsServiceSilenced(s);
            }
        }
        // Saved once after the loop, and only if at least one mute expired.
        if (changed) SaveServices();
    }

    private void AddNotificationMenuItems(ContextMenuStrip menu, ServiceItem svc)
    {
        // The bell mark in the heading shows whether the service is silenced right now.
        var sub = new ToolStripMenuItem(L.T("الإشعارات") + (IsServiceSilenced(svc) ? "  🔕" : ""));
        if (svc.IsTemporarilyMuted())
        {
            // The disabled note shows when the temporary mute ends, as weekday and time, above the
            // other options.
            var note = sub.DropDownItems.Add(L.F("مكتومة حتى {0}", new DateTime(svc.MuteUntilTicks).ToString("ddd HH:mm")));
            note.Enabled = false;
            sub.DropDownItems.Add(new ToolStripSeparator());
        }
        // Each toggle shows the state from when the menu was built; the click flips whatever the
        // stored value is at that moment.
        AddToggle(sub, L.T("إيقاف إشعارات هذه الخدمة"), svc.MuteNotifications, svc.Id, s => s.MuteNotifications = !s.MuteNotifications);
        AddToggle(sub, L.T("كتم صوت هذه الخدمة"), svc.MuteSound, svc.Id, s => s.MuteSound = !s.MuteSound);
        sub.DropDownItems.Add(new ToolStripSeparator());
        // Durations are counted from the moment of the click, not from when the menu was built.
        sub.DropDownItems.Add(L.T("كتم مؤقت لمدة ساعة"), null, (_, _) => MuteServiceUntil(svc.Id, DateTime.Now.AddHours(1)));
        sub.DropDownItems.Add(L.T("كتم مؤقت لمدة 4 ساعات"), null, (_, _) => MuteServiceUntil(svc.Id, DateTime.Now.AddHours(4)));
        // Always tomorrow's date, whatever the hour: clicked Monday 23:30, the mute ends Tuesday
        // 08:00; clicked Tuesday 01:00, it ends Wednesday 08:00.
        sub.DropDownItems.Add(L.T("كتم حتى صباح الغد (08:00)"), null, (_, _) =>
            MuteServiceUntil(svc.Id, DateTime.Today.AddDays(1).AddHours(8))); // 08:00 of next day
        // The cancel option is clickable only while a temporary mute is active.
        sub.DropDownItems.Add(L.T("إلغاء الكتم المؤقت"), null, (_, _) =>
            UpdateServiceNotifications(svc.Id, s => s.MuteUntilTicks = 0)).Enabled = svc.IsTemporarilyMuted();
        sub.DropDownItems.Add(new ToolStripSeparator());
        AddToggle(sub, L.T("إخفاء شارة عدد الرسائل"), svc.HideBadge, svc.Id, s => s.HideBadge = !s.HideBadge);
        AddToggle(sub, L.T("عدم احتسابها في المجموع"), svc.ExcludeFromTotal, svc.Id, s => s.ExcludeFromTotal = !s.ExcludeFromTotal);
        menu.Items.Add(sub);
    }

    /// <summary>
    /// Only the service id is captured, so the click finds the current service object through
    /// UpdateServiceNotifications.
    /// </summary>
    private void AddToggle(ToolStripMenuItem parent, string text, bool isChecked, string serviceId, Action<ServiceItem> toggle)
    {
        var item = new ToolStripMenuItem(text) { Checked = isChecked };
        item.Click += (_, _) => UpdateServiceNotifications(serviceId, toggle);
        parent.DropDownItems.Add(item);
    }

    /// <summary>
    /// Stores the end time as ticks of the given DateTime, which ExpireTemporaryMutes later
    /// compares with DateTime.Now.
    /// </summary>
    private void MuteServiceUntil(string serviceId, DateTime until) =>
        UpdateServiceNotifications(serviceId, s => s.MuteUntilTicks = until.Ticks);

    // Apply a change to the service's notification settings, save it and refresh its sidebar tile.
    private void UpdateServiceNotifications(string serviceId, Action<ServiceItem> change)
    {
        // Looks the service up again by id; if it was deleted after the menu was built, the click
        // does nothing.
        var svc = FindService(serviceId);
        if (svc == null) return;
        change(svc);
        SaveServices();
        if (_buttons.TryGetValue(serviceId, out var btn))
        {
            btn.NotificationsMuted = IsServiceSilenced(svc);
            btn.UnreadCount = BadgeCountFor(serviceId);
        }
        // Drops this service's stored entry in _lastBlockPerView, so the next check doesn't reuse
        // a value from before the change.
        _lastBlockPerView.Remove(serviceId);
        UpdateUnreadTotals();
        ApplyFocusState();
    }

    // A click on a page's system notification brings the window forward and shows that service's tile.
    private void AttachNotificationClick(WebView2 view)
    {
        // Only the notification-click message is handled; any other message from the page is
        // ignored here.
        view.CoreWebView2.WebMessageReceived += (_, e) =>
        {
            string? msg = null;
            try { msg = e.TryGetWebMessageAsString(); } catch { }
            if (msg != "asphub:notification-click") return;
            // The service id is looked up when the click arrives, so a page that has since been
            // removed does nothing.
            string? id = ViewServiceId(view);
            if (id == null) return;
            BringToFrontFromOtherInstance();
            // While locked, the window is brought forward but no service page is shown.
            if (!_locked) ShowServiceEvenIfOtherWorkspace(id);
        };
    }

    // The account's Business (B) or Normal (N) type — read from the page headings (null when unknown).
    private bool? WaBusinessFor(string? serviceId)
    {
        // LoadPhoneTails fills both maps, so checking _phoneTails alone is enough to load _waTypes
        // too.
        if (_phoneTails == null) LoadPhoneTails();
        return serviceId != null && _waTypes.TryGetValue(serviceId, out bool b) ? b : null;
    }

    // Last digits of each service's account number, kept on disk so tiles show them right after startup.
    private static string PhoneTailsFile => Path.Combine(ServiceStore.BaseFolder, "phone-tails.txt");

    /// <summary>
    /// Returns null for a null id or a service with no stored tail.
    /// </summary>
    private string? PhoneTailFor(string? serviceId)
    {
        if (_phoneTails == null) LoadPhoneTails();
        return serviceId != null && _phoneTails.TryGetValue(serviceId, out var t) ? t : null;
    }

    /// <summary>
    /// Lines have the form key=value. A key ending in "#type" stores the account type, so
    /// "abc#type=B" sets _waTypes["abc"] to true; any other key, such as "abc=123", is a phone
    /// tail.
    /// </summary>
    private void LoadPhoneTails()
    {
        // Both maps are reset first, so a missing or unreadable file leaves them empty, not null.
        _phoneTails = [];
        _waTypes = [];
        try
        {
            if (!File.Exists(PhoneTailsFile)) return;
            foreach (var line in File.ReadAllLines(PhoneTailsFile, System.Text.Encoding.UTF8))
            {
                int i = line.IndexOf('=');
                // Lines with no '=' or with an empty key (the '=' comes first) are skipped.
                if (i <= 0) continue;
                string key = line.Substring(0, i).Trim(), val = line.Substring(i + 1).Trim();
                if (key.EndsWith("#type"))
                    _waTypes[key.Substring(0, key.Length - 5)] = val == "B"; // B = Business, N = Normal
                else
                    _phoneTails[key] = val;
            }
        }
        catch (Exception ex) { AppLog.Error("LoadPhoneTails", ex); }
    }

    /// <summary>
    /// Rewrites the whole file with tails first and then types, the same format LoadPhoneTails
    /// reads.
    /// </summary>
    private void SavePhoneTails()
    {
        try
        {
            Directory.CreateDirectory(ServiceStore.BaseFolder);
            File.WriteAllLines(PhoneTailsFile,
                _phoneTails
                    .Select(kv => kv.Key + "=" + kv.Value)
                    .Concat(_waTypes.Select(kv => kv.Key + "#type=" + (kv.Value ? "B" : "N"))),
                System.Text.Encoding.UTF8);
        }
        catch (Exception ex) { AppLog.Error("SavePhoneTails", ex); }
    }

    // Read the account's last digits a few seconds after each page load of a WhatsApp service.
    private void AttachPhoneTail(WebView2 view, ServiceItem? svc)
    {
        // Only WhatsApp services that already have a core page get the handler.
        if (svc == null || !svc.IsWhatsApp() || view.CoreWebView2 == null) return;
        string id = svc.Id;
        view.CoreWebView2.NavigationCompleted += async (_, _) =>
        {
            // The read runs 4 seconds after each completed navigation, not at once.
            await Task.Delay(4000);
            await ReadPhoneTailAsync(view, id);
        };
    }

    // Every two minutes refresh the account tags of open services: WhatsApp number tail, Telegram and Instagram tags.
    private void StartPhoneTailTimer()
    {
        // 120000 ms is two minutes; reads run one after another, each awaited before the next
        // starts.
        _phoneTailTimer = new System.Windows.Forms.Timer { Interval = 120000 };
        _phoneTailTimer.Tick += async (_, _) =>
        {
            if (_services == null) return;
            foreach (var svc in _services.Where(x => x.IsWhatsApp()).ToList())
                if (_views.TryGetValue(svc.Id, out var view))
                    await ReadPhoneTailAsync(view, svc.Id);
            foreach (var svc in _services.Where(x => x.IsTelegramPreset()).ToList())
                if (_views.TryGetValue(svc.Id, out var view))
                    await ReadTelegramTagAsync(view, svc.Id);
            // Instagram is read at most once every 30 minutes per service.
            foreach (var svc in _services.Where(x => x.IsInstagram()).ToList())
            {
                // An Instagram service is skipped if it was read less than 30 minutes ago; one
                // never read is read on this tick.
                if (_igLastRead.TryGetValue(svc.Id, out var last) && DateTime.Now - last < TimeSpan.FromMinutes(30)) continue;
                if (_views.TryGetValue(svc.Id, out var view))
                    await ReadInstagramTagAsync(view, svc.Id);
            }
        };
        _phoneTailTimer.Start();

        // Log the Instagram diagnostics once, 20 seconds after start.
        var igDiag = new System.Windows.Forms.Timer { Interval = 20000 };
        // One-shot timer: it stops and disposes itself on its first tick.
        igDiag.Tick += (_, _) => { igDiag.Stop(); igDiag.Dispose(); LogInstagramDiag(); };
        igDiag.Start();
    }

    private async Task ReadPhoneTailAsync(WebView2 view, string serviceId)
    {
        // _tagReading blocks a second read for the same service while one is still running; the
        // finally below removes the id even on an early return.
        if (!_tagReading.Add(serviceId)) return; // reading in progress
        try
        {
        if (view == null || view.IsDisposed || view.CoreWebView2 == null) return;
        // Only read on web.whatsapp.com; other pages hold no account number.
        if ((view.CoreWebView2.Source ?? "").IndexOf("web.whatsapp.com", StringComparison.OrdinalIgnoreCase) < 0)
        {
            // The "#src" suffix makes this skip log once per service, separate from the result
            // log.
            if (_phoneTailLogged.Add(serviceId + "#src"))
                AppLog.Info("PhoneTail: skipped, page is not web.whatsapp.com");
            return;
        }
        const string js = "(function(){try{var v=localStorage.getItem('last-wid-md')||localStorage.getItem('last-wid')||'';" +
                          "var m=/(\\d{6,})/.exec(v);return m?m[1]:'';}catch(e){return '';}})()";
        // The script result comes back as JSON text with quotes, so only digits are kept:
        // "\"12345678\"" becomes 12345678 and its tail is 678; fewer than 3 digits gives no tail.
        string wid = new string((await view.CoreWebView2.ExecuteScriptAsync(js) ?? "").Where(char.IsDigit).ToArray());
        string? tail = wid.Length >= 3 ? wid.Substring(wid.Length - 3) : null;
        // Log the outcome once per service, not on every timer tick.
        if (_phoneTailLogged.Add(serviceId))
        {
            var sv = _services == null ? null : _services.FirstOrDefault(x => x.Id == serviceId);
            AppLog.Info("PhoneTail: " + (sv != null ? sv.Name : serviceId) + " → "
                + (tail != null ? "…" + tail + " (" + wid.Length + " digits)" : "no number found"));
            if (tail == null)
            {
                // No number found: log the stored key names to help diagnose.
                const string dbg = "(function(){try{return Object.keys(localStorage).sort().join(',').substring(0,600);}catch(e){return 'ERR '+e;}})()";
                // On failure, the list of storage key names is logged for diagnosis.
                string keys = await view.CoreWebView2.ExecuteScriptAsync(dbg);
                AppLog.Info("PhoneTail: " + (sv != null ? sv.Name : serviceId) + " page=" + view.CoreWebView2.Source + " keys=" + keys);
            }
        }
        // Makes sure both maps exist before they are read or written below.
        if (_phoneTails == null) LoadPhoneTails();

        // Business or normal account, read from the page headings once the number is known.
        if (tail != null)
        {
            const string jsType =
                "(function(){try{var t=[].slice.call(document.querySelectorAll('h1')).map(function(e){return (e.textContent||'').trim();}).join('|');"
              + "if(/business|للأعمال|zakelijk|empresa|entreprise|unternehmen|affari|firmy|företag|işletme|ビジネス|商业/i.test(t))return 'B';"
              + "if(/whatsapp|واتساب/i.test(t))return 'N';return '?';}catch(e){return '?';}})()";
            string ty = await view.CoreWebView2.ExecuteScriptAsync(jsType);
            // JSON quotes are removed; a '?' result stores nothing and leaves any earlier type in
            // place.
            ty = (ty ?? "").Trim('"');
            if (ty == "B" || ty == "N")
            {
                bool isB = ty == "B";
                // Written to disk and to the tile only when the type is new or has changed.
                if (!_waTypes.TryGetValue(serviceId, out bool old) || old != isB)
                {
                    _waTypes[serviceId] = isB;
                    SavePhoneTails();
                    var sv = _services == null ? null : _services.FirstOrDefault(x => x.Id == serviceId);
                    AppLog.Info("PhoneTail: " + (sv != null ? sv.Name : serviceId) + " type=" + (isB ? "Business" : "Normal"));
                    if (_buttons.TryGetValue(serviceId, out var btn)) btn.WaBusiness = isB;
                }
            }
            else if (_phoneTailLogged.Add(serviceId + "#type"))
                AppLog.Info("PhoneTail: type not detected yet (page title not found)");
        }

        // An unchanged tail returns without writing; a page where no number is found removes the
        // stored tail and clears it on the tile.
        _phoneTails.TryGetValue(serviceId, out var old2);
        if (old2 == tail) return;
        if (tail == null) _phoneTails.Remove(serviceId); else _phoneTails[serviceId] = tail;
        SavePhoneTails();
        if (_buttons.TryGetValue(serviceId, out var btn2)) btn2.PhoneTail = tail;
        }
        catch (Exception ex) { AppLog.Error("ReadPhoneTail", ex); }
        finally { _tagReading.Remove(serviceId); }
    }

    // ── Predefined responses ────────────────────────────────────────────────────
    private void LoadQuickReplies()
    {
        // A load failure is logged and leaves an empty list, so later code never sees null from
        // here.
        try { _quickReplies = QuickReplyStore.Load(); }
        catch (Exception ex) { AppLog.Error("LoadQuickReplies", ex); _quickReplies = []; }
    }

    /// <summary>
    /// True only when at least one reply is not LocalOnly; a null list gives false.
    /// </summary>
    private bool HasSharedQuickReplies() => _quickReplies?.Any(r => !r.LocalOnly) == true;

    private void SaveQuickReplies()
    {
        // The list is normalized before saving, and the normalized list replaces the one in
        // memory.
        _quickReplies = QuickReplyStore.Normalize(_quickReplies);
        try { QuickReplyStore.Save(_quickReplies); }
        catch (Exception ex)
        {
            // A failed save is only reported, and the pages still receive the in-memory list
            // below.
            MessageBox.Show(this, L.F("تعذّر حفظ النصوص المحفوظة:\n{0}", ex.Message), "TelmeTor", MessageBoxButtons.OK, MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1, L.MsgOptions);
        }
        // Team marking and pushing to all pages happen whether or not the file write succeeded.
        MarkTeamDirty();
        PushQuickRepliesToAllViews();
    }
}
