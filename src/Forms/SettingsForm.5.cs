/*
 * Tracks pending edits in the settings window, applies them after a review, and adds helpers for
 * installing the browser extension and mapping team-wide settings to controls. BuildTrackers gives
 * each field a reader closure and captures a baseline with ResetBaseline. It then hooks change
 * events so that UpdateApplyState can rerun Diff and enable the Apply button only while some
 * reading differs from the baseline. ApplyWithReview and the closing prompt both go through Diff
 * and then DoApply, which saves, raises Applied and takes a fresh baseline. _trackingReady stays
 * false until the baseline and hooks exist, and until then every change handler does nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    /// <summary>
    /// نافذة الإعدادات.
    /// </summary>
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// If the store opens, a green status line shows for eight seconds. If it does not, a
        /// warning shows the store URL so the user can open it by hand.
        /// </summary>
        void OpenBrowserExtensionStore(BrowserExtension.BrowserInfo browser)
        {
            if (BrowserExtension.OpenStore(browser))
            {
                if (_extStatus != null)
                {
                    _extStatus.Text = "✓  " + L.F("فُتح {0}، أكمل التثبيت هناك.", browser.Name);
                    _extStatus.ForeColor = Color.FromArgb(34, 160, 90);
                    _extStatus.Visible = true;
                    // The timer is created only once and then reused, and it is disposed together
                    // with the form.
                    if (_extStatusTimer == null)
                    {
                        _extStatusTimer = new Timer { Interval = 8000 };
                        _extStatusTimer.Tick += delegate
                        {
                            _extStatusTimer.Stop();
                            // The label may have been disposed by the time the tick fires, so it
                            // is checked before being hidden.
                            if (_extStatus != null && !_extStatus.IsDisposed)
                                _extStatus.Visible = false;
                        };
                        Disposed += delegate { _extStatusTimer.Dispose(); };
                    }
                    // Stopping before starting restarts the eight-second countdown, so a second
                    // successful open keeps the message up instead of hiding it early.
                    _extStatusTimer.Stop();
                    _extStatusTimer.Start();
                }
            }
            else
                MessageBox.Show(this, L.F("تعذّر فتح {0}. افتح هذا الرابط يدوياً:\n{1}", browser.Name, browser.StoreUrl), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, L.MsgOptions);
        }

        /// <summary>
        /// PrepareInstall returns the extension folder, or null when the files could not be
        /// prepared. The folder path goes to the clipboard for the "Load unpacked" step.
        /// </summary>
        void InstallBrowserExtension(BrowserExtension.BrowserInfo browser)
        {
            string folder = BrowserExtension.PrepareInstall(browser);
            if (folder == null)
            {
                MessageBox.Show(this, L.T("تعذّر تجهيز ملفات الإضافة."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, L.MsgOptions);
                return;
            }
            // Clipboard errors are swallowed so the instructions still appear with the path
            // written in them.
            try { Clipboard.SetText(folder); } catch { }
            MessageBox.Show(this, L.F(
                "تم فتح صفحة الإضافات في {0}، ونُسخ مسار الإضافة.\n\n" +
                "1. فعّل «وضع المطور» (Developer mode).\n" +
                "2. اضغط «تحميل إضافة غير مضغوطة» (Load unpacked).\n" +
                "3. الصق المسار واختر المجلد:\n{1}\n\n" +
                "عند أول رابط واتساب اختر «فتح» مع «السماح دائماً».",
                browser.Name, folder), Text, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, L.MsgOptions);
        }

        /// <summary>
        /// Raised only by the non-team path of DoApply, after a save that succeeded.
        /// </summary>
        public event EventHandler Applied;

        /// <summary>الخدمات المخفية على هذا الجهاز بأسماء مقروءة.</summary>
        string HiddenNames()
        {
            // A null id list counts as empty. Sorting makes the string independent of id order, so
            // with hidden names "Zeta" and "Alpha" it is always "Alpha، Zeta". "—" means nothing
            // is hidden.
            var ids = _settings.HiddenServiceIds ?? new List<string>();
            var names = _services.Where(s => ids.Contains(s.Id))
                .Select(s => s.Name ?? "").OrderBy(n => n).ToList();
            return names.Count == 0 ? "—" : string.Join(L.T("، "), names);
        }

        /// <summary>
        /// The JSON text of the item acts as a content signature, and any change to a serialized
        /// member changes it. If serialization fails the signature is "", and only the name part is
        /// left to tell items apart.
        /// </summary>
        static string Sig<T>(T item)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(T)).WriteObject(ms, item);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch { return ""; }
        }

        /// <summary>صورة كل خدمة بهويتها وتوقيع محتواها.</summary>
        List<KeyValuePair<string, string>> SnapServices()
        {
            return _services.Select(s => new KeyValuePair<string, string>(
                s.Id ?? "", (s.Name ?? "") + "\u0001" + Sig(s))).ToList();
        }

        /// <summary>
        /// Same snapshot shape as SnapServices, for workspaces. A null workspace list counts as
        /// empty.
        /// </summary>
        List<KeyValuePair<string, string>> SnapWorkspaces()
        {
            return (_settings.Workspaces ?? new List<WorkspaceItem>())
                .Select(w => new KeyValuePair<string, string>(
                    w.Id ?? "", (w.Name ?? "") + "\u0001" + Sig(w))).ToList();
        }

        /// <summary>
        /// Replies use Title as their display name.
        /// </summary>
        List<KeyValuePair<string, string>> SnapReplies()
        {
            return _quickReplies.Select(r => new KeyValuePair<string, string>(
                r.Id ?? "", (r.Title ?? "") + "\u0001" + Sig(r))).ToList();
        }

        // ===================================================== طبقة الحالة والتطبيق

        /// <summary>يبني قائمة الحقول القابلة للتتبع مع حالتها الابتدائية وخطّافات التغيير.</summary>
        void BuildTrackers()
        {
            // _sections and _sectionNames are parallel lists matched by index.
            for (int i = 0; i < _sections.Count; i++)
            {
                string section = L.T(_sectionNames[i]);
                // كل صف إعداد — بما فيه الداخلة لاحتواء ممتدّ (زر + لوحة جانبية).
                foreach (var row in AllRows(_sections[i]))
                    AddTracker(section, row);
            }
            // The shared-folder box is not a SettingsRow, so it is registered here by hand.
            if (txtSharedFolder != null)
                _trackers.Add(new Tracker
                {
                    Section = L.T("الفريق والتحديث"), Name = L.T("المجلد المشترك"),
                    Get = () => txtSharedFolder.Text.Trim()
                });

            // The order matters: the baseline must exist before any hooked event can call Diff.
            // Setting _trackingReady last keeps earlier events inert, and the final
            // UpdateApplyState sets the starting button state.
            ResetBaseline();
            HookChanges(this);
            _trackingReady = true;
            UpdateApplyState();
        }

        /// <summary>كل صفوف الإعدادات الموجودة في تسلسل التحكّم.</summary>
        static IEnumerable<SettingsRow> AllRows(Control root)
        {
            // A SettingsRow is returned without looking inside it, and any other control is
            // searched recursively.
            foreach (Control c in root.Controls)
            {
                var row = c as SettingsRow;
                if (row != null) yield return row;
                else foreach (SettingsRow r in AllRows(c)) yield return r;
            }
        }

        /// <summary>
        /// يسجّل حقلاً باسمه المقروء وطريقة قراءة قيمته الحالية.
        /// حقول المشاركة مع الفريق «مشترك/خاص» بدل قيمها — لا قيمها بعينها.
        /// </summary>
        void AddTracker(string section, SettingsRow row)
        {
            // Each branch sets Get to a closure that renders the field as a string. Field types
            // not listed here are not tracked.
            Control f = row.Field;
            string name = row.Caption.Text;
            var tr = new Tracker { Section = section, Name = name, Row = row };

            CheckBox chk = f as CheckBox;
            if (chk != null)
            {
                // Checkboxes that toggle team sharing go in their own section and read as shared
                // or private.
                if (_teamSyncChecks.ContainsValue(chk))
                {
                    // مثل مفاتيح «مشترك/خاص»: يُعرض ماقبل → ما بعد، لا مفتاح خام.
                    tr.Section = L.T("المشاركة مع الفريق");
                    tr.Get = () => chk.Checked ? L.T("مشترك مع الفريق") : L.T("خاص بهذا الجهاز");
                }
                else
                    tr.Get = () => chk.Checked ? L.T("مفعّل") : L.T("معطّل");
            }
            else if (f == txtPassword)
            {
                // كلمة السر: نكتفي بأنها تغيّرت — لا نسجّل قيمها.
                tr.Password = true;
                // Only whether the box is empty is recorded, so Initial and Diff never hold the
                // password text.
                tr.Get = () => txtPassword.Text.Length > 0 ? "*" : "";
            }
            else if (f == txtPassword2)
                return;
            else if (f is ComboBox)
            {
                ComboBox cmb = (ComboBox)f;
                tr.Get = () => cmb.Text;
            }
            else if (f is NumericUpDown)
            {
                NumericUpDown num = (NumericUpDown)f;
                tr.Get = () => num.Value.ToString();
            }
            else if (f is DateTimePicker)
            {
                DateTimePicker dtp = (DateTimePicker)f;
                // Only hours and minutes are compared, so a change in date or seconds is not
                // counted as an edit.
                tr.Get = () => dtp.Value.ToString("HH:mm");
            }
            else if (f is TimeUpDown)
            {
                TimeUpDown tud = (TimeUpDown)f;
                tr.Get = () => tud.Value.ToString("HH:mm");
            }
            else if (f is TextBox)
            {
                TextBox txt = (TextBox)f;
                // Trimming means that adding or removing only surrounding spaces is not reported.
                tr.Get = () => txt.Text.Trim();
            }
            else
                return;
            _trackers.Add(tr);
        }

        // -------- لقطة المرجع والتغييرات --------

        void ResetBaseline()
        {
            // This runs at build time and after each successful apply. Every tracker's current
            // reading becomes Initial and all three lists and the hidden set are snapshotted
            // again.
            foreach (var tr in _trackers)
                tr.Initial = tr.Get();
            _baseServices = SnapServices();
            _baseWorkspaces = SnapWorkspaces();
            _baseReplies = SnapReplies();
            _baseHidden = HiddenNames();
        }

        /// <summary>
        /// The whole control tree is walked, and each input type gets the event that reflects a
        /// real value change.
        /// </summary>
        void HookChanges(Control root)
        {
            foreach (Control c in root.Controls)
            {
                // نُسجّل الحدث الصحيح لكل نوع — احتساب النقر عليها كتغيير يُفعّل زر «تطبيق» خطأ.
                if (c is CheckBox)
                    ((CheckBox)c).CheckedChanged += delegate { UpdateApplyState(); };
                else if (c is ComboBox)
                {
                    ((ComboBox)c).SelectedIndexChanged += delegate { UpdateApplyState(); };
                    // An editable combo can change its text without a change of selection, so both
                    // events are hooked.
                    c.TextChanged += delegate { UpdateApplyState(); };
                }
                else if (c is TextBox)
                    c.TextChanged += delegate { UpdateApplyState(); };
                else if (c is NumericUpDown)
                    ((NumericUpDown)c).ValueChanged += delegate { UpdateApplyState(); };
                else if (c is DateTimePicker)
                    ((DateTimePicker)c).ValueChanged += delegate { UpdateApplyState(); };
                else if (c is TimeUpDown)
                    ((TimeUpDown)c).ValueChanged += delegate { UpdateApplyState(); };
                if (c.HasChildren)
                    HookChanges(c);
            }
        }

        /// <summary>
        /// This is true only when the team-enabled box is ticked and the item key is in _syncState.
        /// A null item is never shared.
        /// </summary>
        bool SharedNow(string item)
        {
            return item != null && chkTeamEnabled != null
                   && chkTeamEnabled.Checked && _syncState.Contains(item);
        }

        /// <summary>التغييرات المعلّقة: الحقول والقوائم وخاصيتها المشتركة مع الفريق.</summary>
        List<SettingChange> Diff()
        {
            var changes = new List<SettingChange>();
            foreach (var tr in _trackers)
            {
                string now = tr.Get();
                // Plain string equality, so changing a value and changing it back drops the entry.
                if (now == tr.Initial) continue;
                // If the baseline is "" and the reading is now "*", the entry reads "—" → "will
                // change". Clearing a password that was filled produces no entry.
                if (tr.Password)
                {
                    // كلمة السر: لا نُظهر المكتوب — تغيير أو مسحها فقط.
                    if (now.Length > 0)
                        changes.Add(new SettingChange { Section = tr.Section, Name = tr.Name, OldValue = "—", NewValue = L.T("ستتغيّر") });
                    continue;
                }
                // The row's Pill carries the team-sync key that decides whether this field is
                // marked as shared.
                string item = tr.Row != null && tr.Row.Pill != null ? tr.Row.Pill.Item : null;
                changes.Add(new SettingChange
                {
                    Section = tr.Section,
                    Name = tr.Name,
                    OldValue = tr.Initial,
                    NewValue = now,
                    TeamShared = _teamMode || SharedNow(item)
                });
            }
            // Each list is compared against its snapshot. In team mode every list entry counts as
            // shared.
            AddListChanges(changes, L.T("الأقسام"), _baseWorkspaces, SnapWorkspaces(), _teamMode || SharedNow("workspaces"));
            AddListChanges(changes, L.T("الخدمات"), _baseServices, SnapServices(), _teamMode || SharedNow("services"));
            AddListChanges(changes, L.T("النصوص المحفوظة"), _baseReplies, SnapReplies(), _teamMode || SharedNow("replies"));
            // الإخفاء إعداد بحت للجهاز — لا يُشارَك مع الفريق مطلقاً.
            if (!_teamMode)
            {
                // Hidden services are compared as the sorted name string and are reported only
                // outside team mode.
                string hidden = HiddenNames();
                if (hidden != _baseHidden)
                    changes.Add(new SettingChange
                    {
                        Section = L.T("الخدمات"), Name = L.T("مخفية على هذا الجهاز"),
                        OldValue = _baseHidden, NewValue = hidden, TeamShared = false
                    });
            }
            return changes;
        }

        static string NameOf(string v)
        {
            int i = v.IndexOf('\u0001');
            return i < 0 ? v : v.Substring(0, i);
        }

        static void AddListChanges(List<SettingChange> list, string section,
            List<KeyValuePair<string, string>> before, List<KeyValuePair<string, string>> after, bool shared)
        {
            // With no baseline, for example before ResetBaseline has run, nothing is reported.
            if (before == null) return;
            // Keys must be unique. Two items with the same Id, including two null Ids that both
            // become "", make ToDictionary throw.
            var b = before.ToDictionary(x => x.Key, x => x.Value);
            var a = after.ToDictionary(x => x.Key, x => x.Value);
            // Added and removed are decided by key alone. Edited means the key is in both lists
            // but the name-plus-signature value differs.
            var added = after.Where(x => !b.ContainsKey(x.Key)).Select(x => NameOf(x.Value)).ToList();
            var removed = before.Where(x => !a.ContainsKey(x.Key)).Select(x => NameOf(x.Value)).ToList();
            var edited = after.Where(x => b.ContainsKey(x.Key) && b[x.Key] != x.Value).Select(x => NameOf(x.Value)).ToList();
            // Order is compared only over keys present in both lists, so an addition or removal
            // alone does not count as a reorder. Before [a,b,c] and after [b,a,d] gives [a,b] and
            // [b,a]: reordered, with c removed and d added.
            var beforeOrder = before.Where(x => a.ContainsKey(x.Key)).Select(x => x.Key).ToList();
            var afterOrder = after.Where(x => b.ContainsKey(x.Key)).Select(x => x.Key).ToList();
            bool reordered = !beforeOrder.SequenceEqual(afterOrder);

            // Up to four summary rows per list, for added, removed, edited and reordered, each
            // joined with the localized separator.
            string sep = L.T("، ");
            if (added.Count > 0)
                list.Add(new SettingChange { Section = section, Name = L.T("أُضيف"), OldValue = "—", NewValue = string.Join(sep, added), TeamShared = shared });
            if (removed.Count > 0)
                list.Add(new SettingChange { Section = section, Name = L.T("حُذف"), OldValue = string.Join(sep, removed), NewValue = "—", TeamShared = shared });
            if (edited.Count > 0)
                list.Add(new SettingChange { Section = section, Name = L.T("عُدّل"), OldValue = "", NewValue = string.Join(sep, edited), TeamShared = shared });
            if (reordered)
                list.Add(new SettingChange { Section = section, Name = L.T("الترتيب"), OldValue = L.T("السابق"), NewValue = L.T("ترتيب جديد"), TeamShared = shared });
        }

        /// <summary>قد لا تكون النافذة جاهزة بعد — نؤجّل ضبط الحالة.</summary>
        void BeginInvokeApplyState()
        {
            // BeginInvoke needs a window handle. Deferring the call lets the state be read after
            // the current event has finished updating controls.
            if (!_trackingReady || !IsHandleCreated) return;
            BeginInvoke((Action)UpdateApplyState);
        }

        /// <summary>زر التطبيق يشتعل/يخبو: مشتعل عند وجود تغييرات.</summary>
        void UpdateApplyState()
        {
            // The pull control is refreshed on every check. The button is recolored only when its
            // enabled state actually flips.
            if (!_trackingReady || _btnApply == null) return;
            RefreshPullEnabled();
            bool changed = Diff().Count > 0;
            if (_btnApply.Enabled == changed) return;
            _btnApply.Enabled = changed;
            RecolorApplyButton();
        }

        /// <summary>يعرض التغييرات المعلّقة — وعند الموافقة يطبّقها.</summary>
        void ApplyWithReview()
        {
            var changes = Diff();
            if (changes.Count == 0) return;
            // The review dialog is disposed before applying, and any result other than OK drops
            // the apply.
            using (var review = new ApplyReviewForm(changes, _teamMode))
            {
                if (review.ShowDialog(this) != DialogResult.OK) return;
            }
            DoApply();
        }

        /// <summary>يطبّق التغييرات — يُعيد false عند الإلغاء.</summary>
        bool DoApply()
        {
            // إعدادات الفريق لها مسار تطبيق مستقل.
            if (_teamMode)
                return DoApplyTeam();

            // The save counts as failed unless _saveOk is true after BtnSave_Click returns.
            // Nothing is reset in that case and false goes back to the caller.
            _saveOk = false;
            BtnSave_Click(this, EventArgs.Empty);
            if (!_saveOk) return false;
            if (Applied != null) Applied(this, EventArgs.Empty);
            // كلمة السر لا نبقيها في الواجهة بعد الحفظ.
            txtPassword.Text = "";
            txtPassword2.Text = "";
            // The baseline is taken after the password boxes are cleared, so empty becomes the new
            // reference.
            ResetBaseline();
            // Forcing Enabled to true makes UpdateApplyState see a difference when Diff is empty,
            // so it really disables and recolors the button instead of returning early.
            _btnApply.Enabled = true;
            UpdateApplyState();
            return true;
        }

        /// <summary>عند محاولة الإغلاق مع وجود تغييرات — يسأل.</summary>
        void OnSettingsClosing(object sender, FormClosingEventArgs e)
        {
            if (!_trackingReady) return;
            // Only user closes, and closes with no stated reason, are prompted. Other close
            // reasons go through without asking.
            if (e.CloseReason != CloseReason.UserClosing && e.CloseReason != CloseReason.None) return;
            if (Diff().Count == 0) return;
            var r = MessageBox.Show(this, L.T("لديك تغييرات لم تُطبَّق. هل تريد تطبيقها قبل الإغلاق؟"),
                Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, L.MsgOptions);
            // Cancel keeps the form open. Yes keeps it open too if the apply fails. No closes and
            // discards the edits.
            if (r == DialogResult.Cancel)
                e.Cancel = true;
            else if (r == DialogResult.Yes && !DoApply())
                e.Cancel = true;
        }

        // ===================================================== وضع الفريق

        /// <summary>هل أُرسل شيء إلى ملف الفريق.</summary>
        public bool TeamWritten { get; private set; }

        /// <summary>
        /// Pairs a team key with its control, a reader from TeamSettings and a writer back into it.
        /// </summary>
        static TeamItem TI(string item, Control field, Func<TeamSettings, object> get, Action<TeamSettings, object> set)
        {
            return new TeamItem { Item = item, Field = field, Get = get, Set = set };
        }

        void BuildTeamItems()
        {
            // Get returns the control-shaped value: an index for combos, a bool for checkboxes,
            // text for text boxes. It returns null when the team file leaves the value unset. Set
            // receives values of the same shape, as read by ReadCtl.
            _teamItems = new List<TeamItem>
            {
                TI("theme", cmbTheme,
                    ts => string.IsNullOrEmpty(ts.Theme) ? (object)null : Array.IndexOf(ThemeManager.All, ThemeManager.Get(ts.Theme)),
                    (ts, v) => ts.Theme = ThemeManager.All[(int)v].Key),
                TI("sidebar", cmbSidebar,
                    ts => string.IsNullOrEmpty(ts.SidebarPosition) ? (object)null : (string.Equals(ts.SidebarPosition, "Right", StringComparison.OrdinalIgnoreCase) ? 1 : 0),
                    (ts, v) => ts.SidebarPosition = (int)v == 1 ? "Right" : "Left"),
                TI("iconSize", cmbIconSize,
                    ts => string.IsNullOrEmpty(ts.IconSize) ? (object)null : Math.Max(0, Array.IndexOf(IconSizeKeys, ts.IconSize)),
                    (ts, v) => ts.IconSize = IconSizeKeys[(int)v]),
                TI("language", cmbLanguage,
                    ts => string.IsNullOrEmpty(ts.Language) ? (object)null : Math.Max(0, Array.FindIndex(L.All, x => x.Code == L.Normalize(ts.Language))),
                    (ts, v) => ts.Language = L.All[Math.Max(0, (int)v)].Code),
                TI("startWithWindows", chkStartWithWindows, ts => (object)ts.StartWithWindows, (ts, v) => ts.StartWithWindows = (bool)v),
                TI("startMinimized", chkStartMinimized, ts => (object)ts.StartMinimized, (ts, v) => ts.StartMinimized = (bool)v),
                TI("minimizeToTray", chkMinimizeToTray, ts => (object)ts.MinimizeToTray, (ts, v) => ts.MinimizeToTray = (bool)v),
                TI("countryCode", txtCountryCode, ts => ts.DefaultCountryCode, (ts, v) => ts.DefaultCountryCode = new string(((string)v ?? "").Where(char.IsDigit).ToArray())),
                TI("prefixRules", txtPhoneRules, ts => ts.PhonePrefixRules, (ts, v) => ts.PhonePrefixRules = ((string)v ?? "").Trim()),
                TI("waAutoRefresh", chkWaAutoRefresh, ts => (object)(ts.WaAutoRefresh ?? true), (ts, v) => ts.WaAutoRefresh = (bool)v),
                TI("waHideBanner", chkWaHideBanner, ts => (object)(ts.WaHideBanner ?? true), (ts, v) => ts.WaHideBanner = (bool)v),
                TI("updateMode", cmbUpdateMode,
                    ts => string.IsNullOrEmpty(ts.UpdateMode) ? (object)null : (ts.UpdateMode == "Auto" ? 1 : 0),
                    (ts, v) => ts.UpdateMode = (int)v == 1 ? "Auto" : "Ask"),
            };
            // Items whose control was never created are removed, so later code can use Field
            // without a null check.
            _teamItems.RemoveAll(x => x.Field == null);
        }

        /// <summary>
        /// Returns a boxed bool, the selected index (which can be -1), or the raw text, matching
        /// the casts done by each Set.
        /// </summary>
        static object ReadCtl(Control c)
        {
            if (c is CheckBox) return ((CheckBox)c).Checked;
            if (c is ComboBox) return ((ComboBox)c).SelectedIndex;
            return c.Text;
        }
    }
}
