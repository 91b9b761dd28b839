/*
 * Keeps the settings form's fields in step with team-shared values and free-license locks, sizes
 * the navigation column, and drives the services section's list and pause tabs and its per-service
 * pause grid. Team values are read from the team file on a pool thread with a timeout and cached
 * in _teamFileCache and _teamSettings. ApplySharedFieldStates writes those values into shared
 * fields and then disables them. Tab switches go through WithoutFlicker and then call the
 * section's stored relayout action. The per-service pause card is rebuilt only when the service
 * signature changes; otherwise its rows are resynced, with _svcPauseSync set while rows are
 * written so row change handlers can tell programmatic writes apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Writes a boxed value into a control by kind: a CheckBox takes a bool, a ComboBox takes
        /// an int index, and any other control takes a string into Text. A null value leaves the
        /// control untouched, and an index outside the item range is ignored. Each branch assigns
        /// only when the value differs, so no setter or change event runs when nothing changes. A
        /// value of the wrong type for the control kind throws on the cast.
        /// </summary>
        static void WriteCtl(Control c, object v)
        {
            if (v == null) return;
            if (c is CheckBox cb) { if (cb.Checked != (bool)v) cb.Checked = (bool)v; }
            else if (c is ComboBox co) { int i = (int)v; if (i >= 0 && i < co.Items.Count && co.SelectedIndex != i) co.SelectedIndex = i; }
            else { if (c.Text != (string)v) c.Text = (string)v; }
        }

        /// <summary>
        /// Returns null when no team settings are loaded or when the item's getter throws; WriteCtl
        /// then leaves the field's current value in place.
        /// </summary>
        object TeamValue(TeamItem ti) { try { return _teamSettings == null ? null : ti.Get(_teamSettings); } catch { return null; } }

        /// <summary>
        /// Uses the trimmed text currently in the form, so unsaved edits to the folder or team name
        /// pick the file. Falls back to the saved settings when those text boxes have not been
        /// created.
        /// </summary>
        string TeamPathInForm()
        {
            return TeamSync.TeamPath(txtSharedFolder == null ? _settings.SharedFolder : txtSharedFolder.Text.Trim(),
                txtTeamName == null ? _settings.TeamName : txtTeamName.Text.Trim());
        }

        // قراءة ملف الفريق بمهلة؛ يُعيد false إن انتهت قبل الوصول
        // (وحينها نستعمل آخر قراءة مخزّنة مؤقتاً).
        bool LoadTeamFile(int timeoutMs)
        {
            string p = TeamPathInForm();
            // A null path returns false without touching the cached team data.
            if (p == null) return false;
            // Any exception from the read becomes null, so an unreadable file and a timeout both
            // end in false.
            var t = Task.Run(() => { try { return TeamSync.Read(p); } catch { return null; } });
            // Wait blocks the calling thread for at most timeoutMs. On a timeout the task is not
            // cancelled; its result is simply dropped and the older cache stays in use. For
            // example, with 500 ms and a share that answers in 2 s, false comes back after 500 ms.
            if (!t.Wait(timeoutMs) || t.Result == null) return false;
            // The cache and the settings taken from it change together, and only after a
            // successful read.
            _teamFileCache = t.Result;
            _teamSettings = _teamFileCache.Settings;
            return true;
        }

        // تنفيذ قراءة بلا تجميد الواجهة: يُعيد null عند انتهاء المهلة.
        static T RunWithTimeout<T>(Func<T> f, int timeoutMs) where T : class
        {
            // Exceptions from f are turned into null, and T is limited to reference types so null
            // can report both a failure and a timeout. Callers cannot tell these two cases apart.
            var t = Task.Run(() => { try { return f(); } catch { return (T)null; } });
            return t.Wait(timeoutMs) ? t.Result : null;
        }

        void ApplySharedFieldStates()
        {
            foreach (var ti in _teamItems)
            {
                // A field counts as shared only when team sync is on in the form and its item is
                // in _syncState.
                bool shared = _teamOnInForm && _syncState.Contains(ti.Item);
                // In team mode every field stays editable with the normal caption colour. The
                // shared-value write below is skipped.
                if (_teamMode)
                {
                    ti.Field.Enabled = true;    // شجرة فريق نشطة
                    if (ti.Field.Parent is SettingsRow row) row.Caption.ForeColor = ThemeManager.Current.DialogFore;
                    continue;
                }
                // Shared fields first receive the team value and are then disabled. With no team
                // settings loaded the field keeps its own value but is still disabled and greyed.
                if (shared) WriteCtl(ti.Field, TeamValue(ti));
                ti.Field.Enabled = !shared;
                if (ti.Field.Parent is SettingsRow r)
                    r.Caption.ForeColor = shared ? SettingsPalette.Muted(ThemeManager.Current) : ThemeManager.Current.DialogFore;
            }
            // These run after the loop so they see the final enabled states. ApplyFreeLocks comes
            // last so it can disable again any locked control the loop just enabled.
            RefreshPullButtons();
            ApplyFreeLocks();
        }

        // في الإصدار المجاني تُعطَّل الخيارات المقفلة، مع ملاحظة ورابط إلى صفحة الترخيص
        // في كل قسم معني؛ الملاحظات تُضاف مرة واحدة فقط.
        void ApplyFreeLocks()
        {
            // With a non-free license nothing is locked and no notes are added.
            if (!LicenseManager.IsFree) return;
            Control[] locked = { chkLock, chkLockOnStartup, txtPassword, txtPassword2, chkDndSchedule, chkHibernate, chkHibernateWake, chkWaHideBanner };
            // The locked controls are disabled on every call, because ApplySharedFieldStates may
            // have enabled them again. Controls that were never created are skipped.
            foreach (var c in locked) if (c != null) c.Enabled = false;
            // The flag lets the notes be added once per form, while the disabling above repeats.
            if (_freeNotesAdded) return;
            _freeNotesAdded = true;
            foreach (var sect in new[] { "الأمان", "الإشعارات", "واتساب", "الخدمات", "الأقسام" })
            {
                // Sections are found by name in _sectionNames. A name that is missing, or an index
                // past _sections, is skipped without error.
                int i = _sectionNames.IndexOf(sect);
                if (i < 0 || i >= _sections.Count) continue;
                var host = _sections[i];
                var note = new LinkLabel
                {
                    Text = L.T("🔒 بعض الخيارات في هذه الصفحة متوفرة في الرخصة العادية — ترقية"),
                    AutoSize = true, UseMnemonic = false,
                    Margin = new Padding(0, 0, 0, DpiHelper.S(12)),
                    LinkColor = SettingsPalette.TeamAccent(ThemeManager.Current),
                    ActiveLinkColor = SettingsPalette.TeamAccent(ThemeManager.Current),
                    LinkBehavior = LinkBehavior.HoverUnderline,
                    BackColor = host.BackColor
                };
                note.LinkClicked += (s, e) => LicenseManager.OpenPricing();
                // The note is added first and then moved. In a flow panel it goes to child index
                // Math.Min(2, Count-1): a panel with a title, a spacer and five cards has 8
                // children after the add, so the note goes to index 2; a panel holding only a
                // title has 2, so it goes to index 1. Other hosts get the note docked to the top
                // at child index 0.
                host.Controls.Add(note);
                // بعد عنوان القسم (الفهرس 0 في اللوحات العادية، 2 في fpRep بعد العنوان والمسافة)
                if (host is FlowLayoutPanel) host.Controls.SetChildIndex(note, Math.Min(2, host.Controls.Count - 1));
                else { note.Dock = DockStyle.Top; host.Controls.SetChildIndex(note, 0); }
            }
        }

        // يعيد التركيز إلى زر القائمة النشط إن كان مرئياً ويقبل التركيز، وإلا يُلغى التركيز.
        void FocusCurrentNav()
        {
            int i = _currentSection;
            if (i >= 0 && i < _navButtons.Count && _navButtons[i].Visible && _navButtons[i].CanFocus)
                _navButtons[i].Focus();
            else ActiveControl = null;
        }

        /// <summary>
        /// Walks the whole control tree recursively. It turns off mnemonic handling on every Label,
        /// including LinkLabel, and every ButtonBase, so an ampersand in text is shown literally.
        /// </summary>
        static void NoMnemonics(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is Label la && la.UseMnemonic) la.UseMnemonic = false;
                if (c is ButtonBase ba && ba.UseMnemonic) ba.UseMnemonic = false;
                if (c.HasChildren) NoMnemonics(c);
            }
        }

        void FitNavButtons()
        {
            // Does nothing until the form has been DPI-scaled, since every size below is a scaled
            // size.
            if (_navButtons.Count == 0 || !_formScaled) return;
            // العدّ من الأزرار الظاهرة فقط حين يكون المقبض موجوداً؛
            // قبل إنشاء المقبض نعدّ الكل (الحالة الافتراضية مرئية أصلاً).
            var visibleBtns = _navButtons.Where(b => b.Visible || !IsHandleCreated).ToList();
            // Once the handle exists this replaces the list from the line above with only the
            // buttons that are really visible.
            if (IsHandleCreated) visibleBtns = _navButtons.Where(b => b.Visible).ToList();
            // Forced to at least 1 so the division by count below never divides by zero.
            int count = Math.Max(1, visibleBtns.Count);
            // The brand height is captured only once, on the first call after scaling. Later
            // shrinking never changes this reference height.
            if (_navBrand != null && _navBrandFullH == 0) _navBrandFullH = _navBrand.Height;   // الارتفاع الطبيعي المقيس بالـ DPI
            int avail = _nav.ClientSize.Height - _nav.Padding.Vertical;
            // A non-positive client height, such as during a collapse, leaves all sizes as they
            // were.
            if (avail <= 0) return;
            // اللوغو بارتفاعه الطبيعي المقيس ما دام يتسع، ثم يتقلص حتى حدّ أدنى؛ الأزرار
            // بين حدّين، ومع الفيض يُفعَّل التمرير.
            int btnTarget = DpiHelper.S(40), btnMin = DpiHelper.S(30);
            int logoFit = _navBrand != null && _navBrand.Visible ? _navBrandFullH : 0;
            int logoMin = _navBrand != null && _navBrand.Visible ? Math.Min(_navBrandFullH, DpiHelper.S(44)) : 0;
            // Taking the scaled sizes as 40, 30 and 44, ten buttons, and a 120-pixel logo: with
            // avail 500, 500-120 is less than 400, so the logo becomes max(44, 100) = 100. With
            // avail 400 the logo becomes 44.
            if (avail - logoFit < count * btnTarget) logoFit = Math.Max(logoMin, avail - count * btnTarget);
            // Button height is the space left after the logo divided by count, clamped between the
            // minimum and the target. With avail 500 that is min(40, 400/10) = 40; with avail 400
            // it is 356/10 = 35. With avail 300 it floors at 30.
            int newH = Math.Max(btnMin, Math.Min(btnTarget, (avail - logoFit) / count));
            _nav.SuspendLayout();
            if (_navBrand != null && _navBrand.Visible && _navBrand.Height != logoFit)
                _navBrand.Height = logoFit;
            // Hidden buttons are resized too, so they already fit if they are shown later.
            foreach (var b in _navButtons)
                if (b.Height != newH)
                    b.Height = newH;
            // Overflow only happens once both the logo and the buttons are at their minimums. With
            // avail 300, 44 + 10*30 = 344 > 300, so scrolling turns on with a minimum height of
            // 344 plus the vertical padding.
            bool overflow = logoFit + count * newH > avail;
            _nav.AutoScroll = overflow;
            _nav.AutoScrollMinSize = overflow ? new Size(0, logoFit + count * newH + _nav.Padding.Vertical) : Size.Empty;
            _nav.ResumeLayout(true);
        }

        // تشخيص: مقاييس صفحة القسم عند فتحه أول مرة تُحفظ في السجل.
        void LogSectionDiag(int index)
        {
            try
            {
                // HashSet.Add returns false for an index already logged, so each section is logged
                // at most once. The try/catch keeps diagnostics from ever throwing into the UI.
                if (index < 0 || index >= _sections.Count || !_diagLogged.Add(index)) return;
                var fp = _sections[index];
                if (fp == null) return;
                var rows = new List<string>();
                // Each child is written as Type@Top+Height. Cards add their child count, hidden
                // controls add (h), and labels add up to 15 characters of their text. For example,
                // a hidden card at 40 with height 120 and three children gives
                // SettingsCard@40+120[3](h).
                foreach (Control c in fp.Controls)
                    rows.Add(c.GetType().Name + "@" + c.Top + "+" + c.Height +
                             (c is SettingsCard ? "[" + c.Controls.Count + "]" : "") +
                             (c.Visible ? "" : "(h)") + (c is Label ? "'" + (c.Text.Length > 15 ? c.Text.Substring(0, 15) : c.Text) + "'" : ""));
                AppLog.Info(string.Format("SettingsDiag: {0} client={1} display={2} minSize={3} pad={4} | {5}",
                    _sectionNames[index], fp.ClientSize, fp.DisplayRectangle, fp.AutoScrollMinSize, fp.Padding, string.Join(" ", rows)));
            }
            catch { }
        }

        string[] ReplyCells(int i)
        {
            // An out-of-range row gives an empty array rather than throwing.
            if (i < 0 || i >= _quickReplies.Count) return new string[0];
            var r = _quickReplies[i];
            string dest;
            if (r.IsForAllServices()) dest = L.T("كل الأرقام");
            else
            {
                // Service ids with no matching service are dropped. If none remain, a fixed
                // message is shown in place of names.
                var names = r.ServiceIds.Select(id => _services.FirstOrDefault(x => x.Id == id)).Where(x => x != null).Select(x => x.Name).ToList();
                dest = names.Count == 0 ? L.T("أرقام غير موجودة على هذا الجهاز") : string.Join(L.T("، "), names);
            }
            // The cells are title, shortcut, destination and scope. A shortcut "hi" shows as
            // "/hi", and an empty one shows as a dash.
            return new[] { r.Title ?? "", string.IsNullOrEmpty(r.Shortcut) ? "—" : "/" + r.Shortcut, dest, ScopeText(r.LocalOnly, "replies") };
        }

        // شرائح بأيقونة كل خدمة في خلية «مخصوص لـ»؛ null لباقي الخلايا أو حين لا توجد خدمات مطابقة.
        IList<KeyValuePair<Image, string>> ReplyChips(int row, int col)
        {
            // Only column 2, the destination cell built by ReplyCells, gets chips. A null result
            // leaves the plain text in place.
            if (col != 2 || row < 0 || row >= _quickReplies.Count) return null;
            var r = _quickReplies[row];
            if (r.IsForAllServices()) return null;
            var chips = r.ServiceIds.Select(id => _services.FirstOrDefault(x => x.Id == id)).Where(x => x != null)
                .Select(x => new KeyValuePair<Image, string>(ServiceIcon(x), x.Name ?? "")).ToList();
            return chips.Count == 0 ? null : (IList<KeyValuePair<Image, string>>)chips;
        }

        // WM_SETREDRAW block for the visible destructive rebuilds. Nested calls and hidden
        // targets run the change directly.
        void WithoutFlicker(Control target, Action change)
        {
            if (target == null || !target.IsHandleCreated || !target.Visible || _freezeDepth > 0)
            {
                change();
                return;
            }
            // The depth is raised before freezing, so a change that calls WithoutFlicker again
            // runs directly instead of freezing twice.
            _freezeDepth++;
            SendMessage(target.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            // ResumeLayout(true) is in a finally, so layout is done once even if the change
            // throws.
            try { target.SuspendLayout(); try { change(); } finally { target.ResumeLayout(true); } }
            finally
            {
                // Redraw is turned back on in the outer finally, so a failing change cannot leave
                // the target unpainted. While WM_SETREDRAW is off no painting happens, which is
                // why an explicit full redraw follows.
                SendMessage(target.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                _freezeDepth--;
                // RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME
                // Mono has no RedrawWindow; the target is invalidated instead.
                try { RedrawWindow(target.Handle, IntPtr.Zero, IntPtr.Zero, 0x585); }
                catch (EntryPointNotFoundException) { target.Invalidate(true); }
            }
        }

        /// <summary>
        /// Creates a flat tab button that takes no focus. A click shows the services list tab when
        /// pause is false, or the pause tab when it is true.
        /// </summary>
        Button MakeServicesTabButton(string text, bool pause)
        {
            var b = new NoFocusButton
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(150, 34),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0),
                Padding = new Padding(10, 0, 10, 0),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (s, e) => ShowServicesTab(pause);
            return b;
        }

        void StyleServicesTabs()
        {
            if (_svcTabList == null) return;
            var t = ThemeManager.Current;
            // The pause sub-tabs are styled first, so one call recolours both tab rows.
            StylePauseSubTabs(t);
            var accent = SettingsPalette.Accent(t);
            foreach (var b in new[] { _svcTabList, _svcTabPause })
            {
                // Exactly one of the two buttons counts as selected: the selected one is filled
                // with the accent colour and uses white text.
                bool sel = b == _svcTabPause ? _svcPauseTab : !_svcPauseTab;
                b.BackColor = sel ? accent : t.ButtonBack;
                b.ForeColor = sel ? Color.White : t.DialogFore;
                // Hover lightens the button by 12% toward white. The pressed colour equals the
                // base colour, so a press does not flash.
                b.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(b.BackColor, Color.White, 0.12f);
                b.FlatAppearance.MouseDownBackColor = b.BackColor;
            }
        }

        void ShowServicesTab(bool pause) => WithoutFlicker(_svcTabs != null ? _svcTabs.Parent : null, () => ShowServicesTabCore(pause));

        void ShowServicesTabCore(bool pause)
        {
            if (_svcPausePage == null) return;
            _svcPauseTab = pause;
            // The pause card is synced before it is shown, so it reflects the current service
            // list.
            if (pause) SyncServicePauseCard();
            _svcPausePage.Visible = pause;
            if (_svcTable != null) _svcTable.Visible = !pause;
            if (_svcSide != null) _svcSide.Visible = !pause;
            StyleServicesTabs();
            // إعادة ترتيب القسم بعد إظهار صفحة الإيقاف.
            if (pause && _svcTabs.Parent != null && _sectionRelayout.TryGetValue(_svcTabs.Parent, out var re)) re();
        }

        // في وضع الفريق تُخفى التابات ويُعرض تاب «قائمة الخدمات».
        void SetServicesTabsForTeam(bool team)
        {
            if (_svcTabs == null) return;
            // The list tab is selected before the tab strip is hidden, so team mode never leaves
            // the pause page showing with no tab to return by.
            if (team) ShowServicesTab(false);
            _svcTabs.Visible = !team;
        }

        // token يلخّص محتوى صف الخدمة: يُمسح تاب الإيقاف المؤقت إن تغيّر.
        string ServicePauseSig() => string.Join("\x2", _services.Select(x => x.Id + "\x1" + x.Name + "\x1" + x.Url));

        List<Control> ServicePauseItems()
        {
            var items = new List<Control>();
            // Items are the header, the shared warning, a column header row when there is at least
            // one service, one row per service, and a grey note whose text depends on whether any
            // services exist.
            items.Add(MakeHeader("الإيقاف المؤقت لكل خدمة"));
            if (_svcPauseWarn != null) items.Add(_svcPauseWarn);
            if (_services.Count > 0)
                items.Add(new PauseGridRow(new[] { L.T("الخدمة"), L.T("إيقاف مؤقت"), L.T("بعد (دقيقة)"), L.T("تشغيل دوري"), L.T("كل (دقيقة)"), L.T("لمدة (دقيقة)"), "" }));
            foreach (var sv in _services) items.Add(MakePauseRow(sv));
            var note = new Label
            {
                Text = _services.Count == 0
                    ? L.T("لا توجد خدمات بعد.")
                    : L.T("القيم الرمادية تتبع القيم الافتراضية في تاب «الإعدادات العامة»، والقيمة التي تغيّرها تصبح خاصة بالخدمة (↺ للرجوع). واتساب: لا تصل إشعاراته وهو متوقف، إلا في التشغيل الدوري."),
                AutoSize = true,
                MaximumSize = new Size(480, 0),
                ForeColor = Color.Gray,
                Margin = new Padding(0, 4, 0, 8),
                Tag = NoteTag
            };
            items.Add(note);
            // Records the signature this list was built from; SyncServicePauseCard compares
            // against it to decide whether a rebuild is needed.
            _svcPauseSig = ServicePauseSig();
            return items;
        }

        void SyncServicePauseCard()
        {
            var sc = _svcPauseCard;
            if (sc == null) return;
            // A changed signature, from an added, removed or renamed service or a changed URL,
            // means a rebuild. Otherwise only row values are refreshed.
            if (ServicePauseSig() != _svcPauseSig)
            {
                var items = ServicePauseItems();
                sc.SuspendLayout();
                var old = sc.Controls.Cast<Control>().ToList();
                sc.Controls.Clear();
                // Old controls are disposed, except the warning, which ServicePauseItems adds
                // again and so must stay alive.
                foreach (var c in old) if (c != _svcPauseWarn) c.Dispose();  // التحذير يُعاد استعماله
                FillContainer(sc, items, items.ToDictionary(c => c, c => true), false, false);
                // The new controls did not exist when the form was scaled, so they are scaled
                // here.
                if (_formScaled) foreach (Control fc in sc.Controls) DpiHelper.ScaleForm(fc);
                sc.ResumeLayout(false);
                var t = ThemeManager.Current;
                RecolorTree(sc, sc.CardBack, t);
                // Header row labels get the dialog foreground after RecolorTree, which overrides
                // that tree-wide colour for these labels.
                foreach (Control c in sc.Controls)
                    if (IsHeaderRow(c))
                        foreach (Control lbl in c.Controls) if (lbl is Label) lbl.ForeColor = t.DialogFore;
                LayoutInner(sc, sc.Width - sc.Padding.Horizontal);
                // Values are synced after layout in both branches. The early return only skips the
                // duplicate call below.
                SyncAllPauseRows();
                return;
            }
            SyncAllPauseRows();
        }

        /// <summary>
        /// A lazy recursive walk. It does not descend into a ToggleCheckBox's own children.
        /// </summary>
        static IEnumerable<ToggleCheckBox> AllToggles(Control parent)
        {
            foreach (Control c in parent.Controls)
                if (c is ToggleCheckBox t) yield return t;
                else if (c.HasChildren)
                    foreach (var s in AllToggles(c)) yield return s;
        }

        void OnServicePauseToggled(object sender, EventArgs e)
        {
            // Skipped while rows are being written programmatically, so only user clicks change
            // services.
            if (_svcPauseSync) return;
            if (!(sender is CheckBox tog)) return;
            // The toggle's Tag holds the service id. A toggle with no matching service is ignored.
            int i = _services.FindIndex(x => x.Id == tog.Tag as string);
            if (i < 0) return;
            var old = _services[i];
            bool want = tog.Checked;
            if (want == old.CanPause()) return;   // لا تغيير فعلي
            // Pausing WhatsApp needs confirmation. If the user declines, the toggle is switched
            // back with the guard set, so the CheckedChanged this raises returns at once.
            if (want && old.IsWhatsApp() && !AddServiceForm.ConfirmWhatsAppPause(this))
            {
                _svcPauseSync = true;
                tog.Checked = false;
                _svcPauseSync = false;
                return;
            }
            // The list entry is replaced with a modified clone rather than changed in place. The
            // list is then redrawn with the same selection, and the apply state is refreshed.
            var sv = old.Clone();
            sv.SetPause(want);
            _services[i] = sv;
            RefreshServiceList(lstServices.SelectedIndex);
            UpdateApplyState();
        }

        /// <summary>
        /// Like MakeServicesTabButton but with a smaller minimum size and its own font. perService
        /// picks the per-service sub-tab.
        /// </summary>
        Button MakePauseSubTabButton(string text, bool perService)
        {
            var b = new NoFocusButton
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(130, 30),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f),
                Margin = new Padding(0),
                Padding = new Padding(8, 0, 8, 0),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            b.FlatAppearance.BorderSize = 0;
            b.Click += (s, e) => ShowPauseSubTab(perService);
            return b;
        }

        void ShowPauseSubTab(bool perService) => WithoutFlicker(_svcTabs != null ? _svcTabs.Parent : null, () => ShowPauseSubTabCore(perService));

        void ShowPauseSubTabCore(bool perService)
        {
            _svcSubPerTab = perService;
            // Switching to the per-service sub-tab first refreshes that card, then relays out the
            // section as the main tabs do.
            if (perService) SyncServicePauseCard();
            ApplyPauseSubTab();
            if (_svcTabs != null && _svcTabs.Parent != null && _sectionRelayout.TryGetValue(_svcTabs.Parent, out var re)) re();
        }

        void ApplyPauseSubTab()
        {
            // The general hibernate card and the per-service card are shown one at a time.
            if (_hibCard != null) _hibCard.Visible = !_svcSubPerTab;
            if (_svcPauseCard != null) _svcPauseCard.Visible = _svcSubPerTab;
            UpdatePauseWarn();
            StyleServicesTabs();
        }

        void UpdatePauseWarn()
        {
            if (_svcPauseWarn == null || chkHibernate == null) return;
            // The warning appears only on the per-service sub-tab while the global hibernate
            // option is off.
            _svcPauseWarn.Visible = _svcSubPerTab && !chkHibernate.Checked;
        }

        // نفس تلوين أزرار التابات الرئيسية.
        void StylePauseSubTabs(Theme t)
        {
            if (_svcSubGeneral == null) return;
            var accent = SettingsPalette.Accent(t);
            // Selection follows _svcSubPerTab, using the same colours as StyleServicesTabs.
            foreach (var b in new[] { _svcSubGeneral, _svcSubPer })
            {
                bool sel = b == _svcSubPer ? _svcSubPerTab : !_svcSubPerTab;
                b.BackColor = sel ? accent : t.ButtonBack;
                b.ForeColor = sel ? Color.White : t.DialogFore;
                b.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(b.BackColor, Color.White, 0.12f);
                b.FlatAppearance.MouseDownBackColor = b.BackColor;
            }
            if (_svcPauseWarn != null)
            {
                _svcPauseWarn.BackColor = SettingsPalette.TeamBannerBack(t);
                _svcPauseWarn.ForeColor = SettingsPalette.TeamBannerFore(t);
            }
        }

        PauseGridRow MakePauseRow(ServiceItem sv)
        {
            var row = new PauseGridRow(sv.Id, sv.Name ?? "");
            row.IconImage = ServiceIcon(sv);
            _pauseTip.SetToolTip(row.NameLabel, sv.Name ?? "");
            // Each editor sends its change to OnPauseRowChanged with an index for which part
            // changed: 0 Pause, 1 After, 2 Wake, 3 Every, 4 For, 5 Reset.
            row.Pause.CheckedChanged += (s, e) => OnPauseRowChanged(row, 0);
            row.After.ValueChanged += (s, e) => OnPauseRowChanged(row, 1);
            row.Wake.CheckedChanged += (s, e) => OnPauseRowChanged(row, 2);
            row.Every.ValueChanged += (s, e) => OnPauseRowChanged(row, 3);
            row.For.ValueChanged += (s, e) => OnPauseRowChanged(row, 4);
            row.Reset.Click += (s, e) => OnPauseRowChanged(row, 5);
            _pauseTip.SetToolTip(row.Reset, L.T("رجوع للقيم الافتراضية"));
            // Initial values are written by SyncPauseRow under _svcPauseSync.
            SyncPauseRow(row, sv);
            return row;
        }

        /// <summary>
        /// Clamps v into the control's range before assigning Value, which would otherwise throw
        /// out of range. For example, 2000 on a 1 to 1440 control becomes 1440.
        /// </summary>
        static decimal ClampNum(NumericUpDown n, int v) => Math.Max(n.Minimum, Math.Min(n.Maximum, v));

        void SyncPauseRow(PauseGridRow row, ServiceItem sv)
        {
            // Returns until the global hibernate controls exist, since they provide the defaults.
            if (row == null || sv == null || numHibernateMinutes == null) return;
            // The earlier flag value is restored in the finally, so a nested call cannot clear an
            // outer caller's guard.
            bool saved = _svcPauseSync;
            _svcPauseSync = true;
            try
            {
                bool pause = sv.CanPause();
                // Each ...Or call is given the matching global control's current value.
                bool wake = sv.WakeOr(chkHibernateWake.Checked);
                row.Pause.Checked = pause;
                row.After.Value = ClampNum(row.After, sv.PauseMinutesOr((int)numHibernateMinutes.Value));
                row.Wake.Checked = wake;
                row.Every.Value = ClampNum(row.Every, sv.WakeEveryOr((int)numWakeEvery.Value));
                row.For.Value = ClampNum(row.For, sv.WakeForOr((int)numWakeFor.Value));
                // Editors depend on each other: After and Wake need Pause, and Every and For also
                // need Wake.
                row.After.Enabled = pause;
                row.Wake.Enabled = pause;
                row.Every.Enabled = pause && wake;
                row.For.Enabled = pause && wake;
                // Reset is visible only when the service has its own pause values.
                row.Reset.Visible = sv.HasCustomPause();

                var t = ThemeManager.Current;
                var muted = SettingsPalette.Muted(t);
                // A number counts as the service's own value when its field is above zero. Own
                // values are shown bold in the input colour; the others are muted and regular.
                ColorPauseNum(row.After, sv.PauseMinutes > 0, t, muted);
                ColorPauseNum(row.Every, sv.WakeEvery > 0, t, muted);
                ColorPauseNum(row.For, sv.WakeFor > 0, t, muted);
                row.NameLabel.ForeColor = t.DialogFore;
                row.Reset.ForeColor = SettingsPalette.Accent(t);
                row.Reset.BackColor = row.BackColor;
                row.Reset.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(row.BackColor, t.DialogFore, 0.12f);
            }
            finally
            {
                _svcPauseSync = saved;
            }
        }

        static void ColorPauseNum(NumericUpDown n, bool custom, Theme t, Color muted)
        {
            // ليس MixColors — لون التلميح يُتداول كما هو.
            n.BackColor = t.InputBack;
            n.ForeColor = custom ? t.InputFore : muted;
            var fs = custom ? FontStyle.Bold : FontStyle.Regular;
            // A new Font is created only when the style really changes.
            if (n.Font.Style != fs) n.Font = new Font(n.Font, fs);
        }

        // صفوف الخدمات المباشرة داخل بطاقة الإيقاف المؤقت لكل خدمة.
        IEnumerable<PauseGridRow> AllPauseRows()
        {
            // Lists only the card's direct children, including the header row.
            if (_svcPauseCard == null) yield break;
            foreach (Control c in _svcPauseCard.Controls)
                if (c is PauseGridRow row) yield return row;
        }

        void SyncAllPauseRows()
        {
            var t = ThemeManager.Current;
            foreach (var row in AllPauseRows())
            {
                row.LineColor = SettingsPalette.CardBorder(t);
                row.Invalidate();
                // The header row only gets its titles recoloured. It has no service to sync.
                if (row.IsHeader)
                {
                    foreach (var h in row.Titles) h.ForeColor = SettingsPalette.Muted(t);
                    continue;
                }
                var item = _services.FirstOrDefault(x => x.Id == row.ServiceId);
                // Rows whose service id is no longer in _services keep their old values until the
                // next rebuild.
                if (item != null) SyncPauseRow(row, item);
            }
        }
    }
}
