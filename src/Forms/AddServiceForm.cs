/*
 * A modal dialog for adding a new web service or editing an existing one. It collects a name, a
 * URL, a colour taken from a preset, pause and scope toggles, section membership and optional
 * advanced settings (user agent, CSS, JS, spell check). Picking a preset fills in the name, URL,
 * colour and pause default. LayoutAdvanced recomputes every row position whenever the sections row
 * or the advanced toggle changes. On OK, BtnOk_Click validates the input and builds Result, either
 * as a fresh ServiceItem or as a clone of the edited one. ApplyAdvancedTo and ApplySectionsTo copy
 * the remaining choices into it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelmeTor.Models;

namespace TelmeTor.Forms
{
    public class AddServiceForm : Form
    {
        /// <summary>
        /// While true, the chkPause CheckedChanged handler skips the WhatsApp confirmation. It is
        /// set around checkbox changes the code makes itself, so only clicks by the user can raise
        /// the dialog.
        /// </summary>
        private bool _pauseSilent;
        private const int PauseRowH = 34;
        private const int SecRowH = 42;
        private List<WorkspaceItem> _sections;
        /// <summary>
        /// Height of the sections row: SecRowH when SetSections received at least one valid
        /// section, otherwise 0. LayoutAdvanced adds it to every row below the preset fields.
        /// </summary>
        private int _secH;
        /// <summary>
        /// Created lazily on the first ShowSectionsDrop call and reused afterwards, so it stays
        /// null if the user never opens the sections list.
        /// </summary>
        private ToolStripDropDown _secDrop;
        /// <summary>
        /// Null in add mode. The editing constructor sets it, which switches BtnOk_Click to the
        /// clone path and makes DefaultLocalOnly a no-op.
        /// </summary>
        private ServiceItem _editing;
        /// <summary>
        /// Stops CmbPreset_SelectedIndexChanged from overwriting name, URL, colour and pause while
        /// the editing constructor selects the matching preset.
        /// </summary>
        private bool _loading;

        protected override void Dispose(bool disposing)
        {
            // Once opened, the sections list lives in the drop-down and not in the form.
            if (disposing && _secDrop != null) _secDrop.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Native uxtheme call used by ApplyRedesignColors to give the code boxes the system dark
        /// visual style.
        /// </summary>
        [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);

        /// <summary>
        /// تأكيد الإيقاف المؤقت لمن يفصل الوصول تلقائياً (واتساب):
        /// عند إيقافها لا تصل إشعارات ولا رسائل واتساب حتى تفتحها — وطالما بقيت
        /// متوقفة يفصلها واتساب من جهازك، فتحتاج مسح QR من جديد. مشترك مع MainForm.
        /// </summary>
        public static bool ConfirmWhatsAppPause(IWin32Window owner)
        {
            // The default button is the second one (No), so pressing Enter does not confirm the
            // pause. The method returns true only when the user explicitly picks Yes.
            DialogResult r = MessageBox.Show(owner,
                TelmeTor.Services.L.T("عند الإيقاف المؤقت لن تصل إشعارات ورسائل واتساب حتى تفتح الخدمة.\nوإذا بقيت متوقفة نحو 14 يوماً، قد يفصل واتساب هذا الجهاز وتحتاج مسح رمز QR من جديد.\n\nهل تريد المتابعة؟"),
                "TelmeTor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2, TelmeTor.Services.L.MsgOptions);
            return r == DialogResult.Yes;
        }

        /// <summary>الأقسام المتاحة (من إعدادات السياق) والعلامات عليها.</summary>
        public void SetSections(List<WorkspaceItem> sections,
            System.Collections.Generic.IEnumerable<string> checkedIds)
        {
            // Null and id-less sections are dropped here, so the indexes of _sections and
            // lstSections.Items line up one to one. ApplySectionsTo relies on that when it reads
            // check states by index.
            _sections = (sections ?? new List<WorkspaceItem>())
                .Where(w => w != null && !string.IsNullOrEmpty(w.Id)).ToList();
            // A null checkedIds behaves as an empty set, so every section starts unchecked.
            HashSet<string> set = new HashSet<string>(checkedIds ?? new string[0]);
            lstSections.Items.Clear();
            foreach (WorkspaceItem w in _sections)
                lstSections.Items.Add(w.Name ?? "", set.Contains(w.Id));
            bool visible = _sections.Count > 0;
            lblSections.Visible = cmbSections.Visible = visible;
            _secH = visible ? SecRowH : 0;
            UpdateSectionsSummary();
            // Laid out again because _secH may have changed, which moves the pause row and
            // everything below it.
            LayoutAdvanced();
        }

        /// <summary>
        /// Builds the single display item of cmbSections from the checked entries, joined with a
        /// localized separator. When nothing is checked it shows the localized "no section" text
        /// instead. The combo box only ever holds this one item, so it acts as a read-only summary.
        /// </summary>
        private void UpdateSectionsSummary()
        {
            var names = new List<string>();
            for (int i = 0; i < lstSections.Items.Count; i++)
                if (lstSections.GetItemChecked(i)) names.Add(lstSections.Items[i].ToString());
            string text = names.Count == 0 ? TelmeTor.Services.L.T("بدون قسم")
                : string.Join(TelmeTor.Services.L.T("، "), names);
            cmbSections.Items.Clear();
            cmbSections.Items.Add(text);
            cmbSections.SelectedIndex = 0;
        }

        /// <summary>
        /// Opens the multi-select list in a custom drop-down placed under cmbSections. It does
        /// nothing when there are no sections.
        /// </summary>
        private void ShowSectionsDrop()
        {
            if (_sections == null || _sections.Count == 0) return;
            // The one-time setup moves lstSections into a ToolStripControlHost, restyles it with
            // the current theme colours and hooks Closed so the summary is refreshed whenever the
            // drop-down is dismissed.
            if (_secDrop == null)
            {
                var th = TelmeTor.Services.ThemeManager.Current;
                lstSections.BorderStyle = BorderStyle.None;
                if (th != null) { lstSections.BackColor = th.InputBack; lstSections.ForeColor = th.InputFore; }
                lstSections.Visible = true;
                var host = new ToolStripControlHost(lstSections)
                { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false };
                _secDrop = new ToolStripDropDown
                {   // margin:none يُسرّب أزرق الإطار خارج حدود المربع.
                    Padding = new Padding(1), AutoClose = true, RightToLeft = this.RightToLeft };
                _secDrop.Items.Add(host);
                _secDrop.Closed += (s, e) => UpdateSectionsSummary();
            }
            // The visible height is clamped to between 1 and 8 rows. For example, 12 sections with
            // an item height of 20 give 8 × 20 + 4 = 164 pixels, and the list scrolls for the
            // rest.
            int rows = Math.Min(Math.Max(_sections.Count, 1), 8);
            int ih = Math.Max(lstSections.ItemHeight, lstSections.Font.Height + 2);
            Size sz = new Size(cmbSections.Width, rows * ih + 4);
            lstSections.Size = sz;
            _secDrop.Items[0].Size = sz;
            _secDrop.AutoSize = false;
            // The drop-down is 2 pixels wider and taller than the list so its 1-pixel padding
            // frames the list on every side.
            _secDrop.Size = new Size(sz.Width + 2, sz.Height + 2);
            _secDrop.Show(cmbSections, new Point(0, cmbSections.Height));
            lstSections.Focus();
        }

        /// <summary>يضبط أقسام الخدمة: المربعات الثابتة (المظهرة → المعلّمة)،
        /// مع الإبقاء على أي قسم لا تظهره (الخدمة في قسم شخصي آخر أصلاً).</summary>
        private void ApplySectionsTo(ServiceItem item)
        {
            if (_sections == null || _sections.Count == 0) return;
            HashSet<string> shown = new HashSet<string>(
                _sections.Select(w => w.Id));
            List<string> ids = item.AllWorkspaceIds()
                .Where(id => !shown.Contains(id)).ToList();
            for (int i = 0; i < _sections.Count; i++)
                if (lstSections.GetItemChecked(i)) ids.Add(_sections[i].Id);
            item.SetWorkspaces(ids);
        }

        // ===== اختيارات السياق =====

        /// <summary>القيمة الافتراضية لخيار «خاصة بهذا الجهاز» — عند الإضافة فقط، لا عند التعديل.</summary>
        public bool DefaultLocalOnly { set { if (_editing == null) chkLocalOnly.Checked = value; } }
        /// <summary>وضع مساحة الفريق: يُخفى خيار «خاصة بهذا الجهاز» وتُلغى علامته،
        /// فتكون الخدمة مشتركة مع الفريق.</summary>
        public bool TeamMode
        {
            set
            {
                chkLocalOnly.Visible = !value;
                if (value) chkLocalOnly.Checked = false;
            }
        }

        /// <summary>إظهار خيار نطاق الخدمة أو إخفاؤه.</summary>
        public bool ShowScope { set { chkLocalOnly.Visible = value; } }

        /// <summary>
        /// Set only on a successful OK. It stays null when the dialog is cancelled or validation
        /// fails.
        /// </summary>
        public ServiceItem Result { get; private set; }

        readonly ComboBox cmbPreset = new TelmeTor.Controls.ThemedComboBox();
        readonly TextBox txtName = new TextBox();
        readonly TextBox txtUrl = new TextBox();
        readonly Button btnOk = new Button();
        readonly Button btnCancel = new Button();
        /// <summary>
        /// Starts as the colour of the last (custom) preset. It is replaced by the chosen preset's
        /// colour or by the edited service's own colour.
        /// </summary>
        string _colorHex = "#4B5563";

        // ===== خيارات متقدمة (بند ٨..١٠) =====
        readonly CheckBox chkAdvanced = new TelmeTor.Controls.LabeledToggle();
        readonly Label lblUa = new Label();
        readonly TextBox txtUa = new TextBox();
        readonly Label lblCss = new Label();
        readonly TextBox txtCss = new TextBox();
        readonly Label lblJs = new Label();
        readonly TextBox txtJs = new TextBox();
        readonly CheckBox chkSpell = new TelmeTor.Controls.LabeledToggle();
        // نطاق الخدمة: خاصة بهذا الجهاز فقط.
        readonly CheckBox chkLocalOnly = new TelmeTor.Controls.LabeledToggle();
        readonly CheckBox chkPause = new TelmeTor.Controls.LabeledToggle();
        readonly Label lblSections = new Label();   // قائمة الأقسام (من الإعدادات)
        readonly CheckedListBox lstSections = new CheckedListBox();
        readonly ComboBox cmbSections = new TelmeTor.Controls.ThemedComboBox();
        readonly ToolTip _tip = new ToolTip();
        /// <summary>
        /// DPI factor used by Sc. It stays 1 until the end of the constructor, so the layout runs
        /// that happen during construction use base coordinates.
        /// </summary>
        float _scale = 1f;

        /// <summary>
        /// Builds the controls at base-DPI coordinates. It then selects preset 0, which fills name,
        /// URL, colour and pause through CmbPreset_SelectedIndexChanged, applies the theme, and
        /// finally scales the whole form by DpiHelper.
        /// </summary>
        public AddServiceForm()
        {
            Text = TelmeTor.Services.L.T("إضافة خدمة");
            RightToLeft = TelmeTor.Services.L.RightToLeft;
            RightToLeftLayout = TelmeTor.Services.L.Rtl;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            if (TelmeTor.Services.AppIconProvider.Icon != null) Icon = TelmeTor.Services.AppIconProvider.Icon;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 210);
            Font = new System.Drawing.Font("Segoe UI", 10f);

            var lblPreset = new Label { Text = TelmeTor.Services.L.T("الخدمة:"), Location = new Point(20, 22), AutoSize = true };
            cmbPreset.Location = new Point(110, 18);
            cmbPreset.Width = 290;
            cmbPreset.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var p in Presets) cmbPreset.Items.Add(TelmeTor.Services.L.T(p[0]));
            cmbPreset.SelectedIndexChanged += CmbPreset_SelectedIndexChanged;

            var lblName = new Label { Text = TelmeTor.Services.L.T("الاسم:"), Location = new Point(20, 64), AutoSize = true };
            txtName.Location = new Point(110, 60);
            txtName.Width = 290;

            var lblUrl = new Label { Text = TelmeTor.Services.L.T("الرابط:"), Location = new Point(20, 106), AutoSize = true };
            txtUrl.Location = new Point(110, 102);
            txtUrl.Width = 290;
            txtUrl.RightToLeft = RightToLeft.No;   // رابط إنجليزي بالاتجاه الطبيعي

            btnOk.Text = TelmeTor.Services.L.T("إضافة");
            btnOk.Location = new Point(20, 155);
            btnOk.Size = new Size(110, PauseRowH);
            btnOk.Click += BtnOk_Click;

            btnCancel.Text = TelmeTor.Services.L.T("إلغاء");
            btnCancel.Location = new Point(140, 155);
            btnCancel.Size = new Size(110, PauseRowH);
            btnCancel.DialogResult = DialogResult.Cancel;
            lblSections.Text = TelmeTor.Services.L.T("القسم:");
            lblSections.AutoSize = true;
            lblSections.Location = new Point(20, 146);    // صف القسم المفرد
            lblSections.Visible = false;
            // قائمة منسدلة على شكل مربع: المربع يعرض ملخص
            // الاختيارات، والضغط عليه يفتح القائمة المتعددة الاختيار.
            lstSections.SetBounds(110, 142, 290, 60);   // موضع القائمة على المربع
            lstSections.CheckOnClick = true;
            lstSections.IntegralHeight = false;
            lstSections.Visible = false;   // مضمنة في المربع المنسدل
            cmbSections.SetBounds(110, 142, 290, 26);
            cmbSections.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSections.Visible = false;
            // Opening the real combo drop-down is deferred and cancelled, and the custom
            // checked-list drop-down is shown in its place.
            cmbSections.DropDown += (s, e) => BeginInvoke(new Action(() =>
            {
                cmbSections.DroppedDown = false;
                ShowSectionsDrop();
            }));
            // ItemCheck fires before the check state actually changes, so the summary is rebuilt
            // through BeginInvoke after the new state has been applied. Before the handle exists,
            // BeginInvoke is not called at all.
            lstSections.ItemCheck += (s, e) =>
            { if (IsHandleCreated) BeginInvoke(new Action(UpdateSectionsSummary)); };

            Controls.AddRange(new Control[] { lblPreset, cmbPreset, lblName, txtName, lblUrl, txtUrl, lblSections, cmbSections, btnOk, btnCancel });
            BuildAdvancedControls();
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            cmbPreset.SelectedIndex = 0;
            TelmeTor.Services.ThemeManager.ApplyToDialog(this, TelmeTor.Services.ThemeManager.Current);
            ApplyRedesignColors();
            // بعد العرض: إبقاء النافذة داخل الشاشة والتركيز على زر الموافقة.
            Shown += (s0, e0) => { KeepOnScreen(); ActiveControl = btnOk; };
            TelmeTor.Services.DpiHelper.ScaleForm(this);
            _scale = TelmeTor.Services.DpiHelper.Factor;
        }

        /// <summary>
        /// Only moves the form vertically. Example: a work area from 0 to 1040, a Height of 600 and
        /// a Top of 500 give Min(500, 440) = 440, so the form moves up. A form taller than the work
        /// area is pinned to its top.
        /// </summary>
        private void KeepOnScreen()
        {
            if (!IsHandleCreated || !Visible) return;
            System.Drawing.Rectangle wa = Screen.FromControl(this).WorkingArea;
            int t = Math.Max(wa.Top, Math.Min(Top, wa.Bottom - Height));
            if (t != Top) Top = t;
        }

        /// <summary>ألوان اللوحة: القوائم المنسدلة والمفاتيح من ألوان الثيم،
        /// وإطارا الأكواد بعلامة النظام الداكنة في الوضع الداكن.</summary>
        private void ApplyRedesignColors()
        {
            TelmeTor.Services.Theme th = TelmeTor.Services.ThemeManager.Current;
            foreach (ComboBox cb in new ComboBox[] { cmbPreset, cmbSections })
            {
                var t = cb as TelmeTor.Controls.ThemedComboBox;
                if (t == null) continue;
                t.BackColor = th.InputBack; t.ForeColor = th.InputFore;
                t.BorderColor = TelmeTor.Services.ThemeManager.MixColors(
                    TelmeTor.Controls.SettingsPalette.CardBorder(th), th.InputFore, 0.15f);
                t.FocusColor = TelmeTor.Controls.SettingsPalette.Accent(th);
                t.ArrowColor = TelmeTor.Controls.SettingsPalette.Muted(th);
            }
            if (th.IsDark)   // علامة النظام الداكنة على إطاري الأكواد
                foreach (Control c in new Control[] { txtCss, txtJs })
                {
                    Control box = c;
                    // The window theme belongs to the native handle. If the handle does not exist
                    // yet, the call is deferred to HandleCreated. Any failure of the native call
                    // is swallowed, so the dialog still opens without the dark style.
                    EventHandler hh = (s, e) =>
                    { try { SetWindowTheme(box.Handle, "DarkMode_Explorer", null); } catch { } };
                    if (box.IsHandleCreated) hh(box, EventArgs.Empty);
                    else box.HandleCreated += hh;
                }
            foreach (CheckBox c in new CheckBox[] { chkAdvanced, chkSpell, chkLocalOnly, chkPause })
            {
                // Only controls that really are ToggleCheckBox get recoloured. Any other CheckBox
                // is skipped.
                var t = c as TelmeTor.Controls.ToggleCheckBox;
                if (t == null) continue;
                t.OnColor = TelmeTor.Controls.SettingsPalette.Accent(th);
                t.OffColor = TelmeTor.Controls.SettingsPalette.ToggleOff(th);
                t.ForeColor = th.DialogFore;
                t.Invalidate();
            }
        }

        /// <summary>وضع التعديل: تهيئة الحقول من الخدمة الموجودة بدلاً من الإضافة.</summary>
        public AddServiceForm(ServiceItem existing) : this()
        {
            _editing = existing;
            Text = TelmeTor.Services.L.T("تعديل خدمة");
            btnOk.Text = TelmeTor.Services.L.T("حفظ");
            _loading = true;   // منع إعادة تعبئة الاسم من القالب
            // Selects the preset whose host matches the service URL, so the combo shows the right
            // type. The name and URL are then taken from the service itself, not from the preset.
            cmbPreset.SelectedIndex = FindPresetIndex(existing.Url);
            _loading = false;
            txtName.Text = existing.Name;
            txtUrl.Text = existing.Url;
            txtUa.Text = existing.UserAgent ?? "";
            txtCss.Text = existing.CustomCss ?? "";
            txtJs.Text = existing.CustomJs ?? "";
            chkSpell.Checked = existing.DisableSpellCheck;
            chkLocalOnly.Checked = existing.LocalOnly;
            _pauseSilent = true;
            // Set silently so that opening an existing WhatsApp service never raises the
            // confirmation dialog.
            chkPause.Checked = existing.CanPause();
            _pauseSilent = false;
            // The advanced section opens already expanded when any advanced value differs from its
            // default. Otherwise it stays collapsed.
            bool hasAdv = txtUa.Text.Length > 0 || txtCss.Text.Length > 0 ||
                          txtJs.Text.Length > 0 || chkSpell.Checked;
            chkAdvanced.Checked = hasAdv;
            // A blank stored colour keeps the colour the default constructor already picked.
            _colorHex = string.IsNullOrWhiteSpace(existing.ColorHex) ? _colorHex : existing.ColorHex;
        }

        /// <summary>نوع الخدمة للعرض العمودي في الجدول (بند ١٥):
        /// اسم القالب المرادف إن عرف، وإلا المضيف، وإلا «مخصص».</summary>
        public static string ServiceTypeName(string url)
        {
            int idx = FindPresetIndex(url);
            if (idx < Presets.Count - 1) return TelmeTor.Services.L.T(Presets[idx][0]);
            string host = HostOf(url);
            return host ?? TelmeTor.Services.L.T("مخصص");
        }

        /// <summary>هل الرابط مطابق لقالب معروف (غير «مخصص»)؟ فارغ = مخصص.</summary>
        public static bool IsPresetUrl(string url)
        {
            return FindPresetIndex(url) < Presets.Count - 1;
        }

        static int FindPresetIndex(string url)
        {
            string host = HostOf(url);
            if (host != null)
                for (int i = 0; i < Presets.Count; i++)
                {
                    string ph = HostOf(Presets[i][1]);
                    if (ph != null && ph == host) return i;
                }
            return Presets.Count - 1;  // المخصص
        }

        static string HostOf(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            string u = url.Trim();
            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                u = "https://" + u;
            Uri uri;
            if (!Uri.TryCreate(u, UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host)) return null;
            string h = uri.Host.ToLowerInvariant();
            return h.StartsWith("www.") ? h.Substring(4) : h;
        }

        // ===== قسم الخيارات المتقدمة (Expander قابل للطي — بند ٨) =====

        private void BuildAdvancedControls()
        {
            chkAdvanced.Text = TelmeTor.Services.L.T("إظهار الخيارات المتقدمة");
            chkAdvanced.AutoSize = true;
            chkAdvanced.Location = new Point(20, 142);
            chkAdvanced.CheckedChanged += (s, e) => LayoutAdvanced();

            lblUa.Text = "User Agent:";
            lblUa.AutoSize = true;
            lblUa.Location = new Point(20, 180);
            txtUa.SetBounds(110, 176, 290, 26);
            txtUa.RightToLeft = RightToLeft.No;

            lblCss.Text = TelmeTor.Services.L.T("CSS مخصص (يُضاف لكل صفحة):");
            lblCss.AutoSize = true;
            lblCss.Location = new Point(20, 214);
            SetupCodeBox(txtCss, 238);

            lblJs.Text = TelmeTor.Services.L.T("JavaScript مخصص (يُنفَّذ بعد تحميل الصفحة):");
            lblJs.AutoSize = true;
            lblJs.Location = new Point(20, 320);
            SetupCodeBox(txtJs, 344);

            chkSpell.Text = TelmeTor.Services.L.T("تعطيل التدقيق الإملائي في هذه الخدمة");
            chkSpell.AutoSize = true;
            chkSpell.Location = new Point(20, 428);

            chkLocalOnly.Text = TelmeTor.Services.L.T("خاصة بهذا الجهاز فقط");
            chkLocalOnly.AutoSize = true;
            chkLocalOnly.Location = new Point(230, 142);
            _tip.SetToolTip(chkLocalOnly,
                TelmeTor.Services.L.T("لا تُشارَك هذه الخدمة مع باقي أجهزة الفريق، ولا تُحذف عند المزامنة."));

            chkPause.Text = TelmeTor.Services.L.T("إيقاف مؤقت عند عدم الاستخدام");
            chkPause.AutoSize = true;
            chkPause.Location = new Point(20, 142);   // يُنقل تحت صف الأقسام إن وُجد
            chkPause.Checked = true;   // المعتاد: تنام
            // تأكيد لمن يفصل الوصول تلقائياً (واتساب): إيقافها يمنع وصول الإشعارات
            // والرسائل حتى تفتحها، وطول التوقف يفصله واتساب من جهازك.
            chkPause.CheckedChanged += (s, e) =>
            {
                // The prompt is raised only when pause is being switched on and the URL text
                // contains "whatsapp" in any letter case. A declined prompt unchecks the box again
                // without triggering the handler a second time.
                if (_pauseSilent || !chkPause.Checked) return;
                if ((txtUrl.Text ?? "").IndexOf("whatsapp", StringComparison.OrdinalIgnoreCase) >= 0
                    && !ConfirmWhatsAppPause(this))
                {
                    _pauseSilent = true;   // التراجع بلا تكرار الحوار
                    chkPause.Checked = false;
                    _pauseSilent = false;
                }
            };
            Controls.Add(chkPause);

            Controls.AddRange(new Control[] {
                chkAdvanced, chkLocalOnly, lblUa, txtUa, lblCss, txtCss, lblJs, txtJs, chkSpell });

            // نطاق الخدمة يظهر فقط مع ترخيص فريق مفعّل.
            try
            {
                // Settings failures are ignored, so the scope toggle keeps its previous
                // visibility. The TeamMode and ShowScope setters can still override this result
                // after construction.
                TelmeTor.Models.AppSettings app = TelmeTor.Services.SettingsStore.Load();
                chkLocalOnly.Visible = app.IsTeamLicense() && app.TeamEnabled == true;
            }
            catch { }

            LayoutAdvanced();
        }

        /// <summary>الإحداثيات مكتوبة بالمقياس الأساسي — تُضرب بمعامل
        /// الشاشة (بند DPI رقم ٤).</summary>
        int Sc(int v) { return (int)Math.Round(v * _scale); }

        /// <summary>
        /// Configures a monospace, left-to-right, multi-line editor in which Enter and Tab are
        /// typed into the text instead of moving focus or pressing the default button.
        /// </summary>
        private static void SetupCodeBox(TextBox box, int top)
        {
            box.Multiline = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.AcceptsReturn = true;
            box.AcceptsTab = true;
            box.WordWrap = false;
            box.RightToLeft = RightToLeft.No;   // كود إنجليزي بالاتجاه الطبيعي
            box.Font = new Font("Consolas", 9.5f);
            box.SetBounds(20, top, 380, 72);
        }

        /// <summary>
        /// Stacks the rows from the base top of 142 downwards. The sections row comes first (it
        /// takes _secH), then the pause row (PauseRowH), then the advanced toggle and the scope
        /// toggle side by side, and finally the advanced controls when they are shown.
        /// </summary>
        private void LayoutAdvanced()
        {
            bool on = chkAdvanced.Checked;
            Control[] advanced = { lblUa, txtUa, lblCss, txtCss, lblJs, txtJs, chkSpell };
            foreach (Control c in advanced) c.Visible = on;

            // صف الأقسام ثم الإيقاف المؤقت فوق الخيارات المتقدمة،
            // والمتقدمة خلف مفتاح الإظهار.
            chkPause.Location = new Point(Sc(20), Sc(142 + _secH));
            // Total height inserted above the advanced toggle. It is 34 without sections and 76
            // with them.
            int orow = _secH + PauseRowH;
            if (orow > 0)
            {
                lblSections.Location = new Point(Sc(20), Sc(146));
                cmbSections.Location = new Point(Sc(110), Sc(142));
                cmbSections.Width = Sc(290);
            }

            chkAdvanced.Location = new Point(Sc(20), Sc(142 + orow));   // الخيارات المتقدمة خلف صف الخدمة
            chkLocalOnly.Location = new Point(Sc(230), Sc(142 + orow));
            lblUa.Location = new Point(Sc(20), Sc(180 + orow));
            txtUa.Location = new Point(Sc(110), Sc(176 + orow));
            lblCss.Location = new Point(Sc(20), Sc(214 + orow));
            txtCss.Location = new Point(Sc(20), Sc(238 + orow));
            lblJs.Location = new Point(Sc(20), Sc(320 + orow));
            txtJs.Location = new Point(Sc(20), Sc(344 + orow));
            chkSpell.Location = new Point(Sc(20), Sc(428 + orow));

            // Example: no sections and advanced hidden give 182 + 34 = 216, so the client height
            // is 268 at scale 1. With sections and advanced shown it is 466 + 76 = 542, giving
            // 594.
            int okRow = (on ? 466 : 182) + orow;
            btnOk.Location = new Point(Sc(20), Sc(okRow));
            btnCancel.Location = new Point(Sc(140), Sc(okRow));
            ClientSize = new Size(Sc(420), Sc(okRow + 52));
            // The form can grow when advanced is expanded, so it is pulled back into the work area
            // after every relayout.
            KeepOnScreen();
        }

        /// <summary>يكتب قيم الخيارات المتقدمة (فارغها = الافتراضي).</summary>
        private void ApplyAdvancedTo(ServiceItem item)
        {
            // Whitespace-only input is stored as null, meaning the default. Only the user agent is
            // trimmed; CSS and JS are kept exactly as typed.
            item.UserAgent = string.IsNullOrWhiteSpace(txtUa.Text) ? null : txtUa.Text.Trim();
            item.CustomCss = string.IsNullOrWhiteSpace(txtCss.Text) ? null : txtCss.Text;
            item.CustomJs = string.IsNullOrWhiteSpace(txtJs.Text) ? null : txtJs.Text;
            item.DisableSpellCheck = chkSpell.Checked;
            item.LocalOnly = chkLocalOnly.Checked;
            item.SetPause(chkPause.Checked);
        }

        private void CmbPreset_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loading) return;
            string[] p = Presets[cmbPreset.SelectedIndex];
            // The comparison uses the untranslated key, so choosing the custom preset clears the
            // name in every UI language.
            txtName.Text = p[0] == "مخصص" ? "" : TelmeTor.Services.L.T(p[0]);
            txtUrl.Text = p[1];
            _colorHex = p[2];
            // واتساب لا يُوقَف مؤقتاً افتراضياً، وباقي القوالب تُوقَف — بلا حوار التأكيد
            _pauseSilent = true;
            // Every preset except the WhatsApp one turns pause on. This is applied silently, so
            // choosing a preset never raises the confirmation prompt.
            chkPause.Checked = p[1].IndexOf("whatsapp", StringComparison.OrdinalIgnoreCase) < 0;
            _pauseSilent = false;
        }

        /// <summary>
        /// Validation rejects an empty trimmed name or a URL that cannot become an absolute URI
        /// with a host. Each failure shows a warning and leaves the dialog open.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            string name = txtName.Text.Trim();
            string url = txtUrl.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(this, TelmeTor.Services.L.T("اكتب اسم الخدمة."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1, TelmeTor.Services.L.MsgOptions);
                return;
            }
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "https://" + url;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host))
            {
                MessageBox.Show(this, TelmeTor.Services.L.T("الرابط غير صحيح."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1, TelmeTor.Services.L.MsgOptions);
                return;
            }
            // وضع التعديل: نسخة من الخدمة الموجودة بالحقول المعدّلة.
            if (_editing != null)
            {
                // The clone keeps the Id and any fields this dialog does not touch. Only the
                // edited values are overwritten on the copy.
                ServiceItem edited = _editing.Clone();
                edited.Name = name;
                edited.Url = uri.ToString();
                edited.ColorHex = _colorHex;
                ApplyAdvancedTo(edited);
                ApplySectionsTo(edited);
                Result = edited;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // NeverHibernate is set only for new services whose host contains "whatsapp". Edited
            // services keep whatever the clone already carried.
            Result = new ServiceItem
            {
                Id = ServiceItem.NewId(),
                Name = name,
                Url = uri.ToString(),
                ColorHex = _colorHex,
                // واتساب يربط حساب الهاتف: لا ينام
                NeverHibernate = uri.Host.IndexOf("whatsapp", StringComparison.OrdinalIgnoreCase) >= 0
            };
            ApplyAdvancedTo(Result);
            ApplySectionsTo(Result);
            DialogResult = DialogResult.OK;
            Close();
        }

        // الاسم، الرابط، اللون المقترح (جدول القوالب)
        static readonly List<string[]> Presets = new List<string[]>
        {
            new[] { "واتساب", "https://web.whatsapp.com", "#25D366" },
            new[] { "ماسنجر", "https://www.messenger.com", "#0084FF" },
            new[] { "تيليغرام", "https://web.telegram.org/k/", "#229ED9" },
            new[] { "Gmail", "https://mail.google.com", "#EA4335" },
            new[] { "إنستغرام", "https://www.instagram.com/direct/inbox/", "#E1306C" },
            new[] { "فيسبوك", "https://www.facebook.com", "#1877F2" },
            new[] { "مخصص", "", "#4B5563" }
        };
    }
}
