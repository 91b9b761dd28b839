/*
 * Backs several parts of the settings window: the per-service pause grid, fitting the window to
 * its screen, the install-update button, and switching between editing this device and editing a
 * shared team file. In team mode, sections, cards and rows without shared fields are hidden
 * through HideForTeam, which records each control it hides in _hiddenByTeamMode. Leaving team mode
 * shows exactly those controls again and restores the device values saved in _deviceValues. Any
 * switch first runs ResolvePendingBeforeSwitch, so pending changes are applied or the switch is
 * refused. Team files are listed, read and created on the shared folder through RunWithTimeout,
 * and the code treats a null result as failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Handles an edit in one pause-grid row: it clones the matching service, changes one field
        /// chosen by what (0 pause toggle, 1 after-minutes, 2 wake checkbox, 3 wake-every, 4
        /// wake-for, 5 clear all timings), stores the clone back in _services and redraws the row
        /// from it. Unknown codes still store an unchanged clone.
        /// </summary>
        private void OnPauseRowChanged(PauseGridRow row, int what)
        {
            // While _svcPauseSync is set, control changes are not taken as user edits, so writes
            // made during a sync are not fed back into the list.
            if (_svcPauseSync) return;
            // A row whose service is no longer in the list is ignored.
            int idx = _services.FindIndex(x => x.Id == row.ServiceId);
            if (idx < 0) return;
            // The clone is what gets edited, so the stored item stays as it was until the
            // assignment at the end of the method.
            ServiceItem s = _services[idx].Clone();
            switch (what)
            {
                case 0:
                    bool on = row.Pause.Checked;
                    // If the user declines the WhatsApp confirmation, the row is redrawn from the
                    // untouched stored item, which undoes the checkbox, and nothing is saved.
                    if (on && s.IsWhatsApp() && !AddServiceForm.ConfirmWhatsAppPause(this))
                    { SyncPauseRow(row, _services[idx]); return; }
                    s.SetPause(on);
                    break;
                case 1:
                    s.PauseMinutes = (int)row.After.Value;
                    break;
                case 2:
                    // A checked wake box gives mode 1 and an unchecked one gives mode 2; mode 0 is
                    // only set by the clear case below.
                    s.WakeMode = row.Wake.Checked ? 1 : 2;
                    break;
                case 3:
                    s.WakeEvery = (int)row.Every.Value;
                    break;
                case 4:
                    s.WakeFor = (int)row.For.Value;
                    break;
                case 5:
                    s.PauseMinutes = 0; s.WakeMode = 0; s.WakeEvery = 0; s.WakeFor = 0;
                    break;
            }
            _services[idx] = s;
            SyncPauseRow(row, s);
            // Called last so the Apply button sees the list after this change.
            UpdateApplyState();
        }
        /// <summary>
        /// Shrink the window (and its minimum size if needed) to the working area
        /// of its screen and move it inside that area, so no settings get cut off.
        /// </summary>
        private void FitToWorkingArea()
        {
            // Any failure while measuring or moving the window is swallowed, which leaves the
            // window where it is.
            try
            {
                // The window's own screen, not the main one (C1594)
                Rectangle wa = Owner != null && Owner.IsHandleCreated
                    ? Screen.FromHandle(Owner.Handle).WorkingArea
                    : Screen.FromRectangle(Bounds).WorkingArea;
                // Example: with a 0,0,1920x1040 work area and a 1000x1200 window at 300,100, h
                // becomes 1040 and top becomes max(0, min(100, 0)) = 0, while left stays 300.
                int w = Math.Min(Width, wa.Width);
                int h = Math.Min(Height, wa.Height);
                // The minimum size has to shrink first, otherwise the form would not accept bounds
                // smaller than it.
                if (MinimumSize.Width > w || MinimumSize.Height > h)
                    MinimumSize = new Size(Math.Min(MinimumSize.Width, w), Math.Min(MinimumSize.Height, h));
                // Clamps so the right and bottom edges stay inside the area, then so the left and
                // top edges do; the second clamp wins when the window is wider or taller than the
                // area.
                int left = Math.Max(wa.Left, Math.Min(Left, wa.Right - w));
                int top = Math.Max(wa.Top, Math.Min(Top, wa.Bottom - h));
                // Bounds are set and logged only when something actually changed.
                if (w != Width || h != Height || left != Left || top != Top)
                {
                    SetBounds(left, top, w, h);
                    AppLog.Info("Settings: fitted to screen " + w + "x" + h + " at " + left + "," + top + " (work area " + wa + ")");
                }
            }
            catch { }
        }
        /* ---------- تثبيت التحديث من لوحة الإعدادات (C1550) ---------- */
        private void RefreshInstallUpdateButton()
        {
            // Does nothing before the button exists or after it has been disposed.
            if (_btnInstallUpdate == null || _btnInstallUpdate.IsDisposed) return;
            string ver = null;
            // StagedUpdate gives the version that is ready to install, or null. A missing delegate
            // or a throwing one counts as no update.
            try { ver = StagedUpdate != null ? StagedUpdate() : null; } catch { }
            _btnInstallUpdate.Visible = ver != null;
            /* يظهر مرفقاً برسالة النتيجة الخضراء إن لم تكن ظاهرة (C1551 ب) */
            if (ver != null && _lblUpdateResult != null && !_lblUpdateResult.Visible)
            { _lblUpdateResult.Text = L.F("التحديث {0} جاهز للتثبيت", ver); _lblUpdateResult.Visible = true; }
            /* يبقى الحضور اللوني في حالاته كافة */
            if (ver != null)
            {
                // The accent colours are set on every refresh, so a theme change is picked up the
                // next time this runs.
                Color acc = TelmeTor.Controls.SettingsPalette.Accent(ThemeManager.Current);
                _btnInstallUpdate.BackColor = acc;
                _btnInstallUpdate.ForeColor = Color.White;
                _btnInstallUpdate.FlatAppearance.MouseOverBackColor =
                    ThemeManager.MixColors(acc, Color.White, 0.12f);
            }
        }
        /* ---------- وضع الفريق (V3) ---------- */
        /// <summary>
        /// إظهار زر «من الفريق» على الخانات المشتركة في وضع الجهاز حين يكون للفريق قيمة لها.
        /// </summary>
        private void RefreshPullButtons()
        {
            // For each shared field, shows a "from team" button on its row only in device mode,
            // when team use is on in the form, when the item is not in _syncState, and when the
            // team file has a value for it.
            foreach (TeamItem ti in _teamItems)
            {
                SettingsRow owner = ti.Field.Parent as SettingsRow;
                if (owner == null) continue;
                object tv = TeamValue(ti);
                bool show = !_teamMode && _teamOnInForm
                    && !_syncState.Contains(ti.Item) && tv != null;
                bool fresh;
                // The button is created lazily on the first row that needs it. Rows that never
                // show one never get one.
                if (owner.PullButton == null)
                {
                    if (!show) continue;
                    Theme t = ThemeManager.Current;
                    Button b = new Button
                    {
                        Text = "⤓ " + L.T("من الفريق"), Visible = false, AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat,
                        Font = new Font("Segoe UI", 8.5f), BackColor = t.ButtonBack,
                        ForeColor = t.DialogFore, Cursor = Cursors.Hand, TabStop = false,
                        Padding = new Padding(4, 0, 4, 0)
                    };
                    b.FlatAppearance.BorderSize = 0;
                    // The loop variable is copied so each click handler keeps its own item.
                    TeamItem item = ti;
                    b.Click += (s, e) =>
                    {
                        // The team value is read again at click time, so a team file reloaded
                        // after the button was made is still used.
                        object v = TeamValue(item);
                        if (v == null) return;
                        WriteCtl(item.Field, v);
                        UpdateApplyState();
                        RefreshPullEnabled();
                    };
                    owner.PullButton = b;
                    owner.Controls.Add(b);
                }
                // fresh holds the previous shown state, so the row can tell whether visibility has
                // just changed.
                fresh = owner.PullShown;
                owner.PullShown = show;
                owner.PullButton.Visible = show;
                if (show)
                    _pullTip.SetToolTip(owner.PullButton, L.F("قيمة الفريق: {0}", TeamValueText(ti, tv)));
                // The row is laid out again when the button appears or disappears, and on every
                // refresh while it is shown. Rows with no width yet are skipped.
                if ((fresh != show || show) && owner.Width > 0) owner.LayoutRow(owner.Width);
            }
            RefreshPullEnabled();
        }
        /// <summary>
        /// تعطيل «من الفريق» عندما تساوي قيمة الفريق قيمة النموذج الحالية —
        /// قبل أن يحاول النقر:  الضغط لا يفعل شيئاً في تلك الحالة، فالتعطيل
        /// يخبر المستخدم بهذا الواقع بدل أن يترك له زراً «يعمل بلا أثر».
        /// </summary>
        private void RefreshPullEnabled()
        {
            foreach (TeamItem ti in _teamItems)
            {
                SettingsRow owner = ti.Field.Parent as SettingsRow;
                // Only rows whose button exists and is currently shown are considered.
                if (owner == null || owner.PullButton == null || !owner.PullShown) continue;
                object tv = TeamValue(ti);
                // Equals compares boxed values by value, so an int 2 in the form against an int 2
                // from the team file disables the button.
                owner.PullButton.Enabled = tv != null && !Equals(ReadCtl(ti.Field), tv);
            }
        }
        /// <summary>
        /// Turns a team value into tooltip text. Booleans become on/off words, an int inside a
        /// combo box's item range becomes that item's text, and a non-empty string is shown as it
        /// is. Anything else, such as an int 5 for a three-item combo, ends up as "—".
        /// </summary>
        private static string TeamValueText(TeamItem ti, object v)
        {
            if (v is bool) return (bool)v ? L.T("مفعّل") : L.T("غير مفعّل");
            ComboBox cb = ti.Field as ComboBox;
            if (cb != null && v is int && (int)v >= 0 && (int)v < cb.Items.Count)
                return cb.Items[(int)v].ToString();
            string s = v as string;
            return string.IsNullOrEmpty(s) ? "—" : s;
        }
        /* ---------- شريط وضع الفريق ---------- */
        private Button MakeModeButton(string text)
        {
            // UseMnemonic is off, so an '&' in a label is drawn as written rather than turned into
            // a shortcut.
            return new Button
            {
                Text = text, AutoSize = false, FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand, TabStop = true, UseMnemonic = false,
                TextAlign = ContentAlignment.MiddleCenter,
                FlatAppearance = { BorderSize = 0 }
            };
        }
        /// <summary>
        /// Builds the mode strip that docks at the top. It holds the device and team toggles, a
        /// pill for switching the edited team and a warning banner.
        /// </summary>
        private void BuildModeBar()
        {
            _modeBar = new Panel { Dock = DockStyle.Top, Height = DpiHelper.S(52) };
            _btnModeDevice = MakeModeButton("🖥  " + L.T("هذا الجهاز"));
            _btnModeTeam = MakeModeButton("👥  " + L.T("الفريق"));
            _btnModeDevice.Click += (s, e) => ExitTeamMode();
            // These clicks are the only entry points to the mode switches defined here.
            // ExitTeamMode returns at once when team mode is already off.
            _btnModeTeam.Click += (s, e) => EnterTeamMode();
            /* V3-T8: داخل وضع الفريق يظهر زر «الفريق: <الاسم>» به يُغيَّر الفريق المحرَّر. */
            _btnTeamPill = MakeModeButton("");
            _btnTeamPill.FlatAppearance.BorderSize = 1;
            _btnTeamPill.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _btnTeamPill.Click += (s, e) => ChangeEditedTeam();
            _modeTip = new ToolTip();
            _modeTip.SetToolTip(_btnTeamPill, L.T("تغيير الفريق"));
            _modeBanner = new Label
            {
                AutoSize = false, AutoEllipsis = true, UseMnemonic = false,
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            };
            _modeBar.Controls.Add(_btnModeDevice);
            _modeBar.Controls.Add(_btnModeTeam);
            _modeBar.Controls.Add(_btnTeamPill);
            _modeBar.Controls.Add(_modeBanner);
            // Positions depend on the bar's size, so they are recalculated on every resize.
            _modeBar.Resize += (s, e) => LayoutModeBar();
            // The tooltip is not a child control, so it is disposed together with the bar.
            _modeBar.Disposed += (s, e) => _modeTip.Dispose();
            Controls.Add(_modeBar);
            // Sets the colours, the pill visibility and the first layout. Without this call the
            // bar would keep default colours until some later restyle.
            StyleModeBar();
        }
        /// <summary>تموضع أزرار الشريط حسب عرضها الفعلي (تختلف باختلاف اللغة).</summary>
        private void LayoutModeBar()
        {
            if (_modeBar == null) return;
            // Both mode buttons share one width, the wider measured text plus padding, with a
            // floor of S(120). The pill follows them only while it is visible, and the banner is
            // right-aligned in the space that remains.
            int H = _modeBar.ClientSize.Height;
            int m = DpiHelper.S(14);
            int btnH = DpiHelper.S(34);
            // Centres the buttons vertically in the bar.
            int top = (H - btnH) / 2;
            int padX = DpiHelper.S(30);
            int modeW = Math.Max(
                TextRenderer.MeasureText(_btnModeDevice.Text, _btnModeDevice.Font).Width,
                TextRenderer.MeasureText(_btnModeTeam.Text, _btnModeTeam.Font).Width) + padX;
            modeW = Math.Max(modeW, DpiHelper.S(120));
            int x = m;
            _btnModeDevice.SetBounds(x, top, modeW, btnH); x += modeW;
            _btnModeTeam.SetBounds(x, top, modeW, btnH); x += modeW + DpiHelper.S(14);
            if (_btnTeamPill.Visible)
            {
                int pillW = TextRenderer.MeasureText(_btnTeamPill.Text, _btnTeamPill.Font).Width + padX;
                _btnTeamPill.SetBounds(x, top, pillW, btnH); x += pillW + DpiHelper.S(16);
            }
            // The banner is no wider than its text needs and never wider than the space left,
            // which can be zero. An empty banner in device mode gets only the S(6) allowance.
            int bannerW = Math.Min(Math.Max(0, _modeBar.ClientSize.Width - m - x),
                TextRenderer.MeasureText(_modeBanner.Text ?? "", _modeBanner.Font).Width + DpiHelper.S(6));
            _modeBanner.SetBounds(_modeBar.ClientSize.Width - m - bannerW, top, bannerW, btnH);
        }
        private void StyleModeBar()
        {
            if (_modeBar == null) return;
            Theme t = ThemeManager.Current;
            // The bar background switches to the team banner colour in team mode. The pill, the
            // banner and the disabled Apply colours are all mixed from this value.
            Color device = _teamMode ? SettingsPalette.TeamBannerBack(t) : t.SidebarBottomBack;
            _modeBar.BackColor = device;
            Color teamAcc = SettingsPalette.TeamAccent(t);
            Color accent = SettingsPalette.Accent(t);
            Color teamFore = SettingsPalette.TeamBannerFore(t);
            _btnModeDevice.BackColor = _teamMode ? t.ButtonBack : accent;
            _btnModeDevice.ForeColor = _teamMode ? t.DialogFore : Color.White;
            _btnModeTeam.BackColor = _teamMode ? teamAcc : t.ButtonBack;
            _btnModeTeam.ForeColor = _teamMode ? Color.White : t.DialogFore;
            foreach (Button b in new[] { _btnModeDevice, _btnModeTeam })
                b.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(b.BackColor, Color.White, 0.10f);
            _btnTeamPill.Visible = _teamMode;
            // The text is refreshed on every restyle, so it follows _editTeamName after the edited
            // team changes.
            _btnTeamPill.Text = L.F("الفريق: {0}", _editTeamName ?? "") + "   ▾";
            _btnTeamPill.BackColor = ThemeManager.MixColors(device, teamAcc, 0.15f);
            _btnTeamPill.ForeColor = teamFore;
            _btnTeamPill.FlatAppearance.BorderColor = teamAcc;
            _btnTeamPill.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(device, teamAcc, 0.30f);
            _modeBanner.Text = _teamMode ? ("⚠  " + L.T("أي تغيير يُطبَّق على كل أجهزة هذا الفريق")) : "";
            _modeBanner.ForeColor = teamFore;
            _modeBanner.BackColor = device;
            // The bar is hidden completely when team use is off in the form.
            _modeBar.Visible = _teamOnInForm;
            // Layout runs after the texts are set, because widths are measured from them.
            LayoutModeBar();
            /* خانات القائمة المنسدلة تُعاد صبغتها حسب الوضع */
            foreach (Panel sec in _sections) RecolorCombos(sec, t);
            if (_btnApply != null)
            {
                _btnApply.Text = _teamMode ? L.T("تطبيق على الفريق") : L.T("تطبيق");
                // Enabled is flipped and set back, so handlers tied to its change run even though
                // the value ends up the same.
                bool on = _btnApply.Enabled; _btnApply.Enabled = !on; _btnApply.Enabled = on;
                RecolorApplyButton();
            }
        }
        /* ---- لون «تطبيق» ----
         * لون الفريق في وضع الفريق، وإلا لون الأكسنت العام؛ وعند التعطيل لون باهت منه. */
        private void RecolorApplyButton()
        {
            if (_btnApply == null) return;
            Theme t = ThemeManager.Current;
            Color accent = _teamMode ? SettingsPalette.TeamAccent(t) : SettingsPalette.Accent(t);
            bool on = _btnApply.Enabled;
            _btnApply.BackColor = on ? accent : ThemeManager.MixColors(accent, t.SidebarBottomBack, 0.6f);
            _btnApply.ForeColor = on ? Color.White : ThemeManager.MixColors(Color.White, t.SidebarBottomBack, 0.4f);
            _btnApply.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(accent, Color.White, 0.12f);
        }
        /// <summary>تغيّرات معلّقة ⇐ نطلب تطبيقها قبل التبديل — لا تُفقد تغييرات المدير.</summary>
        private bool ResolvePendingBeforeSwitch()
        {
            if (Diff().Count == 0) return true;
            return MessageBox.Show(this,
                L.T("لديك تغييرات لم تُطبَّق. يجب تطبيقها قبل التبديل. هل تريد تطبيقها الآن؟"),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1, L.MsgOptions) == DialogResult.Yes && DoApply();
        }
        private void ExitTeamMode()
        {
            if (!_teamMode) return;
            if (!ResolvePendingBeforeSwitch()) return;
            _teamMode = false;
            // Puts back the device values saved in _deviceValues for each shared field; fields
            // with no saved value keep what the form shows.
            foreach (TeamItem ti in _teamItems)
                if (_deviceValues != null && _deviceValues.TryGetValue(ti.Item, out object v)) WriteCtl(ti.Field, v);
            // The order matters: values and lists come back first, then controls are unhidden,
            // shared-field states are applied and the bar is restyled, and the baseline is reset
            // last so the restored values do not count as changes.
            RestoreDeviceLists();
            SetTeamModeVisibility(false);
            ApplySharedFieldStates();
            StyleModeBar();
            ResetBaseline();
            _btnApply.Enabled = true;
            UpdateApplyState();
        }
        /// <summary>هل العنصر مُظهَر بذاته؟ لا بسبب أب له.</summary>
        private static bool OwnVisible(Control c)
        {
            try
            {
                System.Reflection.MethodInfo gs = typeof(Control).GetMethod("GetState",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                    null, new Type[] { typeof(int) }, null);
                if (gs != null) return (bool)gs.Invoke(c, new object[] { 2 });   /* 2 = Bit.Visible */
            }
            catch { }
            return c.Visible;
        }
        /// <summary>أخفِ بسبب وضع الفريق مع تسجيل ما فعلناه كي تُسترجَع الحالة كما هي.
        /// لا نلمس ما هو مخفيٌّ أصلاً (كبطاقة Apache لخدمة ليست Apache) — فاسترجاعه يُفسد الحالة.</summary>
        private void HideForTeam(Control c)
        {
            // Only controls that are shown in their own right are hidden and recorded, so leaving
            // team mode does not show controls that were already hidden.
            if (!OwnVisible(c)) return;
            c.Visible = false;
            _hiddenByTeamMode.Add(c);
        }
        /// <summary>
        /// Shows only what a team edit can change, or restores the device view when team is false.
        /// </summary>
        private void SetTeamModeVisibility(bool team)
        {
            /* تبويبات الخدمات موضعها داخل البطاقة ⇐ تُدار عبر الصفحة لا عبر العنصر */
            SetServicesTabsForTeam(team);
            if (!team)
            {
                // Restores exactly what HideForTeam and the disable step recorded, then clears the
                // records so a later exit does not show them again.
                foreach (Control c in _hiddenByTeamMode) c.Visible = true;  /* استرجاع ما أُخفي */
                _hiddenByTeamMode.Clear();
                foreach (Control c in _disabledByTeamMode) c.Enabled = true;
                _disabledByTeamMode.Clear();
                foreach (Label l in _teamNotes.Values) l.Visible = false;
                for (int i = 0; i < _navButtons.Count; i++) _navButtons[i].Visible = true;
                RefreshPills();
                ShowSection(_currentSection);
                return;
            }
            // The set of rows that hold a shared field; every keep-or-hide decision below tests
            // membership in it.
            HashSet<Control> teamRows = new HashSet<Control>(_teamItems.Select(x => x.Field.Parent).OfType<SettingsRow>());
            int active = -1;
            for (int si = 0; si < _sections.Count; si++)
            {
                Panel sec = _sections[si];
                string name = _sectionNames[si];
                _navButtons[si].Visible = true;
                bool teamPage = TeamListPages.Contains(name);
                bool hasShared = AllRows(sec).Any(r => teamRows.Contains(r));
                // Team list pages always stay. Other pages are hidden when they are
                // information-only pages or have no shared row.
                if (!teamPage && (TeamInfoPages.Contains(name) || !hasShared))
                {
                    _navButtons[si].Visible = false;            /* صفحة معلومات/بلا مشترك ⇐ مخفية */
                    continue;
                }
                // Remembers the first page that stays, as a fallback for the current section.
                if (active < 0) active = si;
                if (teamPage)
                {
                    ShowTeamNote(sec, "👥  " + L.T("هذه قائمة الفريق: أي تغيير فيها يصل لكل أجهزة الفريق بعد «تطبيق على الفريق»."));
                    /* مشتركة: لا يبقى إلا صفّ الفريق، فتُخفى البطاقات المؤلَّفة من صفوف جهاز فقط
                     * (وإلا بقي إطار فارغ في مكان القائمة). */
                    foreach (SettingsCard ca in sec.Controls.OfType<SettingsCard>().ToList())
                        if (!AllRows(ca).Any(r => teamRows.Contains(r))) HideForTeam(ca);
                    continue;
                }
                foreach (Control c in sec.Controls)
                {
                    SettingsCard card = c as SettingsCard;
                    if (card == null)
                    {
                        // Loose controls that are not cards are hidden, except for title and
                        // subtitle labels.
                        if (!Equals(c.Tag, "title") && !Equals(c.Tag, SubtitleTag)) HideForTeam(c);
                        continue;
                    }
                    if (!AllRows(card).Any(r => teamRows.Contains(r))) { HideForTeam(card); continue; }
                    /* البطاقة المشتركة: تبقى الترويسة والصفوف المشتركة، ويُخفى ما سواها */
                    foreach (Control row in card.Controls)
                        if (!IsHeaderRow(row) && !teamRows.Contains(row)) HideForTeam(row);
                }
            }
            /* الأزرار المشتركة (pills) تُخفى في وضع الفريق */
            foreach (SharedPill p in _pills) { p.Active = false; p.Visible = false; }
            // If the page on screen was just hidden, the first page that stayed is shown instead.
            if (active >= 0 && !_navButtons[_currentSection].Visible) _currentSection = active;
            ShowSection(_currentSection);
            /* إعادة ترتيب كل صفحة بعد الإخفاء */
            foreach (Action relayout in _sectionRelayout.Values) relayout();
        }

        private void ShowTeamNote(Panel sec, string text)
        {
            Label note;
            // One note per section is created on first use and cached in _teamNotes; later calls
            // only restyle it and set its text.
            if (!_teamNotes.TryGetValue(sec, out note))
            {
                note = new Label
                {
                    AutoSize = false, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold), Padding = new Padding(DpiHelper.S(12), 0, DpiHelper.S(12), 0)
                };
                /* الملاحظة تأتي بعد العنوان الفرعي حيثما وُجد */
                Control anchor = sec.Controls.Cast<Control>().FirstOrDefault(c => Equals(c.Tag, SubtitleTag))
                    ?? sec.Controls.Cast<Control>().FirstOrDefault(c => Equals(c.Tag, "title") || IsHeaderRow(c));
                sec.Controls.Add(note);                                   /* قبل dock ⇐ يحفظ ترتيب الحافة */
                // In a flow panel, the note is moved to the index just after the anchor, so it
                // flows right below it.
                if (sec is FlowLayoutPanel)
                {
                    /* Dock=Top داخل flow يكسر الصفوف */
                    note.Margin = new Padding(0, 0, 0, DpiHelper.S(12));
                    if (anchor != null) sec.Controls.SetChildIndex(note, sec.Controls.GetChildIndex(anchor) + 1);
                    sec.Resize += (s, e) => SizeTeamNote(sec, note);      /* العرض يتبع البطاقات */
                }
                else
                {
                    note.Dock = DockStyle.Top;
                    // When docked, the note takes the anchor's index. Top docking handles later
                    // children first, so the anchor stays above and the note sits right under it.
                    if (anchor != null) sec.Controls.SetChildIndex(note, sec.Controls.GetChildIndex(anchor));
                    note.Resize += (s, e) => SizeTeamNote(sec, note);      /* الارتفاع يتبع النص */
                }
                _teamNotes[sec] = note;
            }
            Theme th = ThemeManager.Current;
            note.BackColor = SettingsPalette.TeamBannerBack(th);
            note.ForeColor = SettingsPalette.TeamBannerFore(th);
            note.Text = text;
            note.Visible = true;
            SizeTeamNote(sec, note);                                       /* يُحسب بعد ظهورها ⇐ عرض حقيقي */
        }
        private void SizeTeamNote(Panel sec, Label note)
        {
            if (!note.Visible) return;
            // In a flow panel, the width is the widest card's width, or the client width minus
            // padding and S(24) when there are no cards, and never less than S(200). A docked note
            // keeps its own width.
            int cardW = sec is FlowLayoutPanel ? Math.Max(DpiHelper.S(200),
                sec.Controls.OfType<SettingsCard>().Select(c => c.Width).DefaultIfEmpty(0).Max() > 0
                    ? sec.Controls.OfType<SettingsCard>().Max(c => c.Width)
                    : sec.ClientSize.Width - sec.Padding.Horizontal - DpiHelper.S(24)) : note.Width;
            // The height is the word-wrapped text height at that width plus S(16). A hidden note
            // is not measured at all.
            Size sz = TextRenderer.MeasureText(note.Text ?? "", note.Font,
                new Size(Math.Max(10, cardW - note.Padding.Horizontal), 0), TextFormatFlags.WordBreak);
            int newH = sz.Height + DpiHelper.S(16);                       /* تنفّس عمودي */
            if (sec is FlowLayoutPanel && note.Width != cardW) note.Width = cardW;
            if (note.Height != newH) note.Height = newH;
        }

        /// <summary>المجلد المشترك المعروض في النموذج الآن (لا المحفوظ) — للسحب/الإنشاء في هذه الجلسة.</summary>
        private string SharedFolderInForm()
        {
            // Uses the trimmed text in the box, so a folder typed but not yet applied already
            // counts. The saved setting is used only when the box does not exist.
            return txtSharedFolder != null ? txtSharedFolder.Text.Trim() : _settings.SharedFolder;
        }
        /// <summary>اسم فريق الجهاز من النموذج الآن (لا المحفوظ).</summary>
        private string DeviceTeamName()
        {
            return txtTeamName != null ? txtTeamName.Text.Trim() : _settings.TeamName;
        }
        /// <summary>قيمة الحقل من ملف الفريق المحرَّر دائماً، لا من قيم الجهاز.</summary>
        private object EditValue(TeamItem ti)
        {
            // Returns null when no team file is being edited or when reading the field throws.
            if (_editSettings == null) return null;
            try { return ti.Get(_editSettings); } catch { return null; }
        }
        private bool IsDeviceTeamPath(string path)
        {
            string dev = TeamPathInForm();
            // Comparison ignores case. When the form has no team path, no path counts as the
            // device's own.
            return dev != null && string.Equals(dev, path, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>اختيار فريق من مجلد الفريق الظاهر في النموذج ⇐ وفتح إن وُجد فريق، أو إنشاؤه إن لم يوجد.</summary>
        private bool PickAndOpenTeam()
        {
            // Lists the teams in the shared folder, then opens one chosen in the picker or creates
            // one. Returns true only when a team was actually opened.
            string folder = SharedFolderInForm();
            if (string.IsNullOrWhiteSpace(folder))
            { Warn(L.T("حدّد مجلد البرنامج على الشبكة أولاً (صفحة «الفريق والتحديث»)، وطبّقه.")); return false; }
            Cursor = Cursors.WaitCursor;
            // The team list is read with a 4000 ms limit, and a null result is reported as
            // unreadable.
            List<string> teams = RunWithTimeout(() => TeamSync.ListTeams(folder), 4000);
            Cursor = Cursors.Default;
            if (teams == null)
            { Warn(L.T("تعذّر قراءة ملف الفريق من الشبكة. تأكد من مجلد الشبكة واسم الفريق وطبّقهما أولاً، ثم حاول مرة أخرى.")); return false; }
            string name;
            // An empty folder skips the picker and goes straight to creating a team. In the
            // picker, Retry means "create new".
            if (teams.Count == 0)
                name = CreateTeamInteractive(folder, teams);
            else
                using (TeamPickerForm p = new TeamPickerForm(teams, DeviceTeamName(), _editTeamName))
                {
                    DialogResult dr = p.ShowDialog(this);
                    if (dr == DialogResult.Retry) name = CreateTeamInteractive(folder, teams);
                    else if (dr != DialogResult.OK) return false;
                    else name = p.SelectedTeam;
                }
            return name != null && OpenTeam(folder, name);
        }
        /// <summary>يطلب اسم الفريق وكلمة مرور المدير ثم ينشئ ملف الفريق؛ ولا يقبل اسماً موجوداً.</summary>
        private string CreateTeamInteractive(string folder, List<string> existing)
        {
            // The name check applies SafeName first and then compares it case-insensitively
            // against the listed teams, so "Sales" is refused when "sales" exists.
            Func<string, string> validate = (name) =>
            {
                if (string.IsNullOrWhiteSpace(name)) return L.T("اكتب اسم الفريق.");
                string safe = TeamSync.SafeName(name);
                if (existing.Any(x => string.Equals(x, safe, StringComparison.OrdinalIgnoreCase)))
                    return L.T("يوجد فريق بهذا الاسم.");
                return null;
            };
            using (AdminPasswordForm dlg = new AdminPasswordForm(true, null, false, validate))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                string name = dlg.TeamName;
                string teamPath = TeamSync.TeamPath(folder, name);
                string hash, salt;
                PasswordHelper.CreateHash(dlg.Password, out hash, out salt);
                /* D1563: «نسخة من الإعدادات الظاهرة الآن» تأخذ النسخة الظاهرة، لا إعدادات الفريق القديمة */
                TeamFile seed = null;
                // When copying is chosen, the seed is the device's current team file read from the
                // form's path with a 4000 ms limit. It stays null when there is no path or the
                // read fails.
                if (dlg.CopyFromCurrent)
                {
                    string devPath = TeamPathInForm();
                    if (devPath != null)
                        seed = RunWithTimeout(() => TeamSync.Read(devPath), 4000);  /* لا حظر طويل على الشبكة */
                }
                bool copyCurrent = dlg.CopyFromCurrent;
                // Each part comes from the seed when that part is present. Otherwise it falls back
                // to the local data passed through the Strip helpers, or to default settings when
                // copying is off.
                TeamFile file = new TeamFile
                {
                    Services = copyCurrent ? (seed != null && seed.Services != null ? seed.Services : TeamSync.StripLocal(_services))
                                           : new List<ServiceItem>(),
                    Workspaces = copyCurrent ? (seed != null && seed.Workspaces != null ? seed.Workspaces : TeamSync.StripLocalWorkspaces(_settings.Workspaces))
                                             : new List<WorkspaceItem>(),
                    Settings = copyCurrent ? (seed != null && seed.Settings != null ? seed.Settings : TeamSettings.From(_settings))
                                           : TeamSettings.From(AppSettings.CreateDefault()),
                    QuickReplies = copyCurrent ? (seed != null && seed.QuickReplies != null ? seed.QuickReplies : TeamSync.StripLocalReplies(_quickReplies))
                                               : new List<QuickReply>(),
                    AdminHash = hash, AdminSalt = salt
                };
                // Creating the file is limited to 6000 ms, and a null result counts as failure.
                TeamFile created = RunWithTimeout(
                    () => TeamSync.CreateNew(teamPath, file), 6000);
                if (created == null)
                { Warn(L.T("تعذّر إنشاء ملف الفريق على الشبكة.")); return null; }
                // The new path is recorded in _unlockedTeams. The SafeName form is returned,
                // because that is the form the existence check compared against.
                _unlockedTeams.Add(teamPath);
                return TeamSync.SafeName(name);
            }
        }
    }
}
