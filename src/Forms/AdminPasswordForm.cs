/*
 * Shows a modal dialog with three modes: it checks an existing admin password, creates a new
 * password with confirmation, or creates a new team with a name, a password and a copy-settings
 * toggle. The constructor arguments fix the mode, which is stored in _create and in whether a
 * team-name validator was passed. The constructor builds, colours and wires every control.
 * DoLayout then places them by hand from DPI-scaled constants and sets the window height to fit
 * the card's content. TryAccept runs the checks that must pass before the dialog closes with OK.
 * Key-up events and a 400 ms timer keep the language and Caps Lock pills current through
 * UpdateInputHint, and callers read Password, TeamName, CopyFromCurrent and ResetRequested after
 * the dialog closes with OK or Retry.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    /// <summary>
    /// مربع إدخال كلمة مرور المسؤول، ببنية واحدة لثلاثة أوضاع:
    /// إنشاء (جديد) / دخول / فريق جديد (مع «نسيت كلمة المرور؟» في وضع الدخول عند السماح به).
    /// حقل إدخال مُحكَم + معاينة Caps Lock + منتقي لغة الكتابة.
    /// </summary>
    public class AdminPasswordForm : Form
    {
        private readonly bool _create;              // إنشاء جديد → حقلا إدخال وتحقق من التطابق
        private readonly Func<string, bool> _verify; // (دخول) هل كلمة المرور المُدخلة صحيحة
        /// <summary>
        /// The theme is captured once here, and every colour in the dialog is derived from it;
        /// later theme changes do not reach an open dialog.
        /// </summary>
        private readonly Theme _t;
        /// <summary>
        /// Team accent colour shared by the top stripe, the lock badge, the OK button and the copy
        /// toggle.
        /// </summary>
        private readonly Color _orange;
        /// <summary>
        /// Set only in the Load handler; until then Resize and UpdateInputHint skip DoLayout,
        /// because the panels do not have their final sizes yet.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// When non-null, this puts the dialog in new-team mode; it returns an error message for
        /// the given name, or null to accept it.
        /// </summary>
        private readonly Func<string, string> _validateTeamName;

        /// <summary>كلمة المرور المدخلة (صحيحة دائماً عند OK).</summary>
        public string Password => _box1.TextBox.Text;
        /// <summary>طُلب «نسيت كلمة المرور؟» ‎→‎ إعادة تعيين مع إنشاء كلمة مرور جديدة.</summary>
        public bool ResetRequested { get; private set; }
        /// <summary>اسم الفريق — مُعبَّأ عند إنشاء فريق جديد (حقل «اسم الفريق»).</summary>
        public string TeamName => _boxName.TextBox.Text.Trim();
        /// <summary>نسخ الأقسام والخدمات والنصوص المحفوظة والإعدادات من فريق هذا الجهاز.</summary>
        public bool CopyFromCurrent => _copyChk.Checked;

        /// <summary>
        /// New-team mode depends only on whether a validator was supplied, not on the create flag.
        /// </summary>
        private bool NewTeam => _validateTeamName != null;

        // ============ عناصر الواجهة ============

        private readonly Panel _stripe = new Panel { Dock = DockStyle.Top, Height = 4 };
        private readonly Panel _header = new Panel { Dock = DockStyle.Top, Height = 84 };
        private readonly Panel _footer = new Panel { Dock = DockStyle.Bottom, Height = 62 };
        /// <summary>
        /// Fills whatever space the header and footer leave; the card inside it is positioned
        /// manually by DoLayout.
        /// </summary>
        private readonly Panel _body = new Panel { Dock = DockStyle.Fill };
        private readonly LockBadge _badge = new LockBadge();
        private readonly Label _title = new Label
        {
            AutoSize = false,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        private readonly Label _subtitle = new Label { AutoSize = false, TextAlign = ContentAlignment.TopLeft };
        private readonly RoundPanel _card = new RoundPanel();
        private readonly Label _lbl1 = new Label { AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        private readonly Label _lbl2 = new Label { AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        /// <summary>
        /// First password field, shown in every mode; Password reads its text.
        /// </summary>
        private readonly InputBox _box1 = new InputBox();
        /// <summary>
        /// Confirmation field; it is added to the card only in create mode.
        /// </summary>
        private readonly InputBox _box2 = new InputBox();
        private readonly Pill _langPill = new Pill();
        private readonly Pill _capsPill = new Pill();
        private readonly Label _error = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label _footNote = new Label { AutoSize = true };
        private readonly LinkLabel _forgot = new LinkLabel { AutoSize = true };
        private readonly Button _ok = new Button
        {
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold)
        };
        private readonly Button _cancel = new Button
        {
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10.5F),
            DialogResult = DialogResult.Cancel
        };
        /// <summary>
        /// Polls the input language and Caps Lock state every 400 ms while the form is open, so the
        /// pills also update between key presses.
        /// </summary>
        private readonly Timer _inputTimer = new Timer { Interval = 400 };
        private readonly Label _lblName = new Label { AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        private readonly InputBox _boxName = new InputBox();
        /// <summary>
        /// Starts checked, so copying the current team's data is the default unless the user turns
        /// it off.
        /// </summary>
        private readonly ToggleCheckBox _copyChk = new ToggleCheckBox { Checked = true };
        private readonly Label _copyLbl = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand
        };

        // ============ بناء الواجهة ============

        /// <param name="create">
        /// true → إنشاء كلمة مرور جديدة (حقلان). false → دخول: حقل واحد؛ صحّة كلمة المرور تُرجعها verify.
        /// </param>
        /// <param name="canReset">أظهِر رابط «نسيت كلمة المرور؟» (في وضع الدخول فقط).</param>
        /// <param name="validateTeamName">عند إنشاء فريق جديد: يُرجع رسالة خطأ لاسم الفريق أو null.</param>
        public AdminPasswordForm(bool create, Func<string, bool> verify, bool canReset,
                                 Func<string, string> validateTeamName = null)
        {
            // validateTeamName يُعبأ عند إنشاء فريق جديد — يحوّله إلى
            // وضع الإنشاء نفسه (حقل «اسم الفريق»، وصندوق «نسخ إعدادات الفريق الحالي» تحت صندوق الاسم).
            _create = create || validateTeamName != null;
            // Reassigning the parameter makes the rest of the constructor use the widened mode;
            // for example, create=false with a validator still builds the confirmation field and
            // the taller layout.
            create = _create; // الحقل _create هو المرجع الفعلي للواجهة لاحقاً في الملف
            _verify = verify;
            _validateTeamName = validateTeamName;
            _t = ThemeManager.Current;
            _orange = SettingsPalette.TeamAccent(_t);
            // In dark themes, the header and footer use the dialog background darkened by 25%
            // toward black; in light themes they are plain white.
            Color headerBack = _t.IsDark
                ? ThemeManager.MixColors(_t.DialogBack, Color.Black, 0.25f) : Color.White;

            Text = L.T("إعدادات الفريق");
            if (AppIconProvider.Icon != null) Icon = AppIconProvider.Icon;
            RightToLeft = L.RightToLeft;
            RightToLeftLayout = L.Rtl;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 10F);
            BackColor = SettingsPalette.PageBack(_t);
            ForeColor = _t.DialogFore;
            // Initial height only: the create layout starts taller for the second field, but
            // DoLayout replaces the height once the form loads.
            ClientSize = new Size(460, create ? 392 : 322);

            _stripe.BackColor = _orange;
            _header.BackColor = headerBack;
            _badge.Accent = _orange;

            // The title is chosen with new-team first, then create, then login, so a new team
            // never shows the plain create title.
            _title.Text = NewTeam ? L.T("فريق جديد")
                        : (create ? L.T("إنشاء كلمة مرور المسؤول") : L.T("كلمة مرور المسؤول"));
            _title.ForeColor = _t.DialogFore;
            _subtitle.Text = NewTeam ? L.T("اسم الفريق وكلمة مرور المسؤول الخاصة به")
                           : (create ? L.T("تُطلب عند كل دخول لوضع «الفريق» على أي جهاز")
                                     : L.T("تعديل إعدادات الفريق يغيّرها على كل الأجهزة. اكتب كلمة مرور المسؤول للمتابعة."));
            _subtitle.ForeColor = SettingsPalette.Muted(_t);
            // Each header child gets the header colour, so the label backgrounds blend into the
            // header.
            foreach (Control c in new Control[] { _badge, _title, _subtitle })
            { c.BackColor = headerBack; _header.Controls.Add(c); }

            _card.CardBack = SettingsPalette.CardBack(_t);
            _card.BorderColor = SettingsPalette.CardBorder(_t);
            _card.BackColor = _card.CardBack;
            _lbl1.Text = StripColon(L.T("كلمة المرور:"));
            _lbl2.Text = StripColon(L.T("تأكيد كلمة المرور:"));

            // Both boxes get the same setup and handlers, even though _box2 is placed on the card
            // only in create mode.
            foreach (var b in new[] { _box1, _box2 })
            {
                b.Setup(_t);
                b.TextBox.TextChanged += (s, e) =>
                {
                    // Hiding the error needs a relayout, because the card height includes the
                    // error row only while it is visible.
                    if (_error.Visible) { _error.Visible = false; DoLayout(); }
                    // إزالة حالة الخطأ البصرية عند الكتابة
                    // (تُفحص اللغة/Caps Lock في المؤقت الدوري)
                };
                // Key-up gives an immediate refresh after toggling Caps Lock or switching
                // language, without waiting for the timer tick.
                b.TextBox.KeyUp += (s, e) => UpdateInputHint(); // تحديث آني عند الضغط على أي مفتاح
            }
            _langPill.Back = SettingsPalette.PillBack(_t);
            _langPill.Fore = SettingsPalette.PillFore(_t);
            _langPill.Cursor = Cursors.Hand;
            _langPill.Click += (s, e) => ChooseInputLanguage();
            _capsPill.Back = SettingsPalette.TeamBannerBack(_t);
            _capsPill.Fore = SettingsPalette.TeamBannerFore(_t);
            _capsPill.Text = L.T("⚠ Caps Lock مفعّل");

            _error.ForeColor = Color.FromArgb(239, 68, 68);
            _error.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            _error.Visible = false;
            // Pills and input boxes paint their own backgrounds, so only plain labels receive the
            // card colour.
            foreach (Control c in new Control[] { _lbl1, _box1, _langPill, _capsPill, _error })
            {
                if (!(c is Pill) && !(c is InputBox)) c.BackColor = _card.CardBack;
                _card.Controls.Add(c);
            }
            _lbl1.ForeColor = _lbl2.ForeColor = _t.DialogFore;
            if (create)
            {
                _lbl2.BackColor = _card.CardBack;
                _card.Controls.Add(_lbl2);
                _card.Controls.Add(_box2);
            }
            if (NewTeam)
            {
                _lblName.Text = L.T("اسم الفريق");
                _lblName.ForeColor = _t.DialogFore;
                _lblName.BackColor = _card.CardBack;
                _boxName.Setup(_t);
                // InputBox creates its text box with password masking, so the team-name field
                // turns masking off to show the name as typed.
                _boxName.TextBox.UseSystemPasswordChar = false;
                // Typing a name also clears a visible error and relays out the card, just as the
                // password fields do.
                _boxName.TextBox.TextChanged += (s, e) => { if (_error.Visible) { _error.Visible = false; DoLayout(); } };
                _copyChk.OnColor = _orange;
                _copyChk.OffColor = SettingsPalette.ToggleOff(_t);
                _copyChk.BackColor = _card.CardBack;
                _copyLbl.Text = L.T("نسخ الأقسام والخدمات والنصوص المحفوظة والإعدادات من فريق هذا الجهاز");
                _copyLbl.ForeColor = _t.DialogFore;
                _copyLbl.BackColor = _card.CardBack;
                // Clicking the description label flips the toggle, which widens the click target
                // beyond the small switch.
                _copyLbl.Click += (s, e) => _copyChk.Checked = !_copyChk.Checked;
                _card.Controls.Add(_lblName);
                _card.Controls.Add(_boxName);
                _card.Controls.Add(_copyChk);
                _card.Controls.Add(_copyLbl);
                _ok.Text = L.T("إنشاء");
            }

            _body.BackColor = BackColor;
            _body.Controls.Add(_card);

            _footer.BackColor = headerBack;
            // This sets the final button text in every mode: Create for a new team, Save for
            // create, Login otherwise.
            _ok.Text = validateTeamName != null ? L.T("إنشاء") : (create ? L.T("حفظ") : L.T("دخول"));
            _ok.BackColor = _orange;
            _ok.ForeColor = Color.White;
            _ok.FlatAppearance.BorderSize = 0;
            _ok.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(_orange, Color.White, 0.12f);
            _ok.Click += (s, e) => TryAccept();
            _cancel.Text = L.T("إلغاء");
            _cancel.BackColor = _t.ButtonBack;
            _cancel.ForeColor = _t.DialogFore;
            _cancel.FlatAppearance.BorderSize = 0;
            _footer.Controls.Add(_ok);
            _footer.Controls.Add(_cancel);
            if (create)
            {
                // The footer hint states the same four-character minimum that TryAccept enforces.
                _footNote.Text = L.T("4 أحرف على الأقل");
                _footNote.ForeColor = SettingsPalette.Muted(_t);
                _footNote.BackColor = headerBack;
                _footer.Controls.Add(_footNote);
            }
            else if (canReset)
            {
                _forgot.Text = L.T("نسيت كلمة المرور؟");
                _forgot.LinkColor = SettingsPalette.PillFore(_t);
                _forgot.ActiveLinkColor = _forgot.LinkColor;
                _forgot.BackColor = headerBack;
                _forgot.LinkClicked += (s, e) =>
                {
                    // Button2 makes No the default, so pressing Enter in the confirmation does not
                    // reset the password.
                    if (MessageBox.Show(this, L.T("إعادة تعيين كلمة مرور المسؤول؟ سيُطلب منك إنشاء كلمة مرور جديدة."),
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2, L.MsgOptions) != DialogResult.Yes) return;
                    // Callers can recognise a reset either from this flag or from the Retry result
                    // set next.
                    ResetRequested = true;
                    DialogResult = DialogResult.Retry;   // إشارة خاصة: يعرف المستدعي أنها إعادة تعيين بكلمة مرور جديدة
                    Close();
                };
                _footer.Controls.Add(_forgot);
            }

            // WinForms docks controls in reverse of their collection order, so the stripe, added
            // last, sits at the very top above the header, the footer takes the bottom, and the
            // body fills what remains.
            Controls.Add(_body);
            Controls.Add(_footer);
            Controls.Add(_header);
            Controls.Add(_stripe);
            // Enter triggers the OK button and so runs TryAccept; Escape triggers Cancel, whose
            // DialogResult closes the dialog.
            AcceptButton = _ok;
            CancelButton = _cancel;

            _inputTimer.Tick += (s, e) =>
            { UpdateInputHint(); };
            // Title-bar theming needs a window handle, so it runs on HandleCreated rather than in
            // the constructor.
            HandleCreated += (s, e) => ThemeManager.ApplyTitleBar(this, _t);
            DpiHelper.ScaleForm(this);
            // Layout is deferred to Load, when the docked panels have real sizes; _loaded is set
            // first so that later resizes and hint changes trigger relayout.
            Load += (s, e) =>
            {
                _loaded = true;
                UpdateInputHint();
                DoLayout();
                _inputTimer.Start();        // تحديث دوري: تغيير اللغة و Caps Lock
            };
            // Resize events raised before Load, for example during scaling, are ignored.
            Resize += (s, e) => { if (_loaded) DoLayout(); };
            // Focus goes to the first field shown: the team name in new-team mode, otherwise the
            // password.
            Shown += (s, e) => { if (NewTeam) _boxName.TextBox.Focus(); else _box1.TextBox.Focus(); };
            // The timer stops on close, so its ticks no longer update controls after the dialog
            // has closed.
            FormClosed += (s, e) => _inputTimer.Stop();
        }

        /// <summary>إزالة «:» (أو «：») من نهاية النص.</summary>
        private static string StripColon(string s)
        {
            // For example, "Password: " trims to "Password:", then loses the colon and any
            // trailing spaces to become "Password"; repeated or full-width colons are removed one
            // at a time.
            s = (s ?? "").TrimEnd();
            while (s.EndsWith(":") || s.EndsWith("："))
                s = s.Substring(0, s.Length - 1).TrimEnd();
            return s;
        }

        /// <summary>
        /// Places everything with a running vertical cursor y, measured inside the card. The card's
        /// height is then y plus a margin, and the window height is derived from the card's bottom.
        /// </summary>
        private void DoLayout()
        {
            int pad = DpiHelper.S(20);
            int gap = DpiHelper.S(8);

            int badgeSize = DpiHelper.S(48);
            // The badge sits at the left padding and is centred vertically in the header.
            _badge.SetBounds(pad, (_header.Height - badgeSize) / 2, badgeSize, badgeSize);
            int tx = pad + badgeSize + DpiHelper.S(14);
            int tw = _header.Width - tx - pad;
            _title.SetBounds(tx, DpiHelper.S(14), tw, DpiHelper.S(30));
            _subtitle.SetBounds(tx, DpiHelper.S(44), tw, _header.Height - DpiHelper.S(48));

            int fw = _body.Width - pad * 2;
            int innerX = DpiHelper.S(16);
            int innerW = fw - innerX * 2;
            // y starts 14 scaled pixels below the card's top and moves past each row plus its
            // spacing.
            int y = DpiHelper.S(14);
            if (NewTeam)
            {
                _lblName.Location = new Point(innerX, y);
                y += _lblName.Height + DpiHelper.S(6);
                _boxName.SetBounds(innerX, y, innerW, _boxName.PreferredHeight);
                y += _boxName.Height + DpiHelper.S(14);
            }
            _lbl1.Location = new Point(innerX, y);
            y += _lbl1.Height + DpiHelper.S(6);
            _box1.SetBounds(innerX, y, innerW, _box1.PreferredHeight);
            y += _box1.Height + DpiHelper.S(14);
            if (_create)
            {
                _lbl2.Location = new Point(innerX, y);
                y += _lbl2.Height + DpiHelper.S(6);
                _box2.SetBounds(innerX, y, innerW, _box2.PreferredHeight);
                y += _box2.Height + DpiHelper.S(14);
            }
            if (NewTeam)
            {
                // The toggle sits against the card's right inner edge, and the label takes the
                // rest of the row minus a 10-pixel gap; the row is at least 40 scaled pixels tall,
                // with the toggle centred in it.
                int chkW = _copyChk.Width;
                int rowH = Math.Max(_copyChk.Height, DpiHelper.S(40));
                _copyLbl.SetBounds(innerX, y, innerW - chkW - DpiHelper.S(10), rowH);
                _copyChk.Location = new Point(innerX + innerW - chkW, y + (rowH - _copyChk.Height) / 2);
                y += rowH + DpiHelper.S(10);
            }
            // Each pill is resized to its current text before placement; the caps pill's width is
            // needed to right-align it.
            _langPill.FitToText();
            _langPill.Location = new Point(innerX, y); // اليسار
            _capsPill.FitToText();
            _capsPill.Location = new Point(innerX + innerW - _capsPill.Width, y); // اليمين
            y += _langPill.Height + DpiHelper.S(10);
            // The error row is reserved only while the error is visible, which is why showing or
            // hiding it must call DoLayout.
            if (_error.Visible)
            {
                _error.SetBounds(innerX, y, innerW, DpiHelper.S(24));
                y += _error.Height + DpiHelper.S(6);
            }
            // The card starts 18 scaled pixels below the body's top, and its height is the final
            // cursor plus 4 scaled pixels.
            _card.SetBounds(pad, DpiHelper.S(18), fw, y + DpiHelper.S(4));

            int bw = DpiHelper.S(112);
            int bh = DpiHelper.S(36);
            int by = (_footer.Height - bh) / 2;
            // The buttons are right-aligned: Cancel touches the right padding, and OK sits one gap
            // to its left, both centred vertically in the footer.
            _cancel.SetBounds(_footer.Width - pad - bw, by, bw, bh);
            _ok.SetBounds(_cancel.Left - gap - bw, by, bw, bh);
            if (_footNote.Parent != null)
            {
                // Limits the note's width to the space left of OK, but never below 40 scaled
                // pixels; a height of 0 leaves the height unbounded, so long text wraps.
                _footNote.MaximumSize = new Size(Math.Max(DpiHelper.S(40), _ok.Left - pad - gap), 0);
                _footNote.Location = new Point(pad, (_footer.Height - _footNote.Height) / 2);
            }
            if (_forgot.Parent != null)
                _forgot.Location = new Point(pad, (_footer.Height - _forgot.Height) / 2);

            // الطول يتبع المحتوى
            int wanted = _stripe.Height + _header.Height + _card.Bottom
                       + DpiHelper.S(18) + _footer.Height;
            // The 2-pixel tolerance stops a layout loop. Setting ClientSize raises Resize, which
            // calls DoLayout again; that second pass finds the height close enough and stops.
            if (Math.Abs(ClientSize.Height - wanted) > 2)
                ClientSize = new Size(ClientSize.Width, wanted);
            // Invalidating the body and its children repaints the card and the pills after they
            // have moved.
            _body.Invalidate(true);
        }

        private void ShowError(string msg)
        {
            // The cross mark is prefixed here, so callers pass only the message text.
            _error.Text = "✕  " + msg;
            _error.Visible = true;
            DoLayout();
        }

        /// <summary>التحقق النهائي عند الضغط على «دخول/حفظ»/«إنشاء» (يُشغَّل حتى عند الضغط على Enter).</summary>
        private void TryAccept()
        {
            // Read once up front; the same value is used for the length check, the match check and
            // the login check.
            string p = _box1.TextBox.Text;
            if (NewTeam)
            {
                // The validator receives the trimmed name; the first non-null message stops
                // acceptance and focuses the name field.
                string teamErr = _validateTeamName(TeamName);
                if (teamErr != null) { ShowError(teamErr); _boxName.TextBox.Focus(); return; }
            }
            if (_create)
            {
                // The length counts UTF-16 characters: "abc" is rejected, "abcd" passes.
                if (p.Length < 4) { ShowError(L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل.")); _box1.TextBox.Focus(); return; }
                // Selecting the confirmation text lets the user overwrite it directly after a
                // mismatch.
                if (p != _box2.TextBox.Text) { ShowError(L.T("كلمتا المرور غير متطابقتين.")); _box2.TextBox.SelectAll(); _box2.TextBox.Focus(); return; }
            }
            else
            {
                // Without a verify callback, every password is rejected, so login mode cannot
                // close with OK.
                if (_verify == null || !_verify(p)) { ShowError(L.T("كلمة المرور غير صحيحة.")); _box1.TextBox.SelectAll(); _box1.TextBox.Focus(); return; }
            }
            // Reached only after every check for the current mode has passed, which is what makes
            // Password valid when the result is OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        // ============ لغة الكتابة ============

        /// <summary>الاسم الأصلي للغة (الثقافة المحايدة إن وُجدت)، أو اسم التخطيط عند الفشل.</summary>
        private static string LangName(InputLanguage lang)
        {
            try
            {
                // The loop walks up to the neutral culture; for example, en-US moves to en and
                // stops there. It also stops before the invariant culture, whose name is empty.
                CultureInfo ci = lang.Culture;
                while (!ci.IsNeutralCulture && ci.Parent != null && !string.IsNullOrEmpty(ci.Parent.Name))
                    ci = ci.Parent;
                return ci.NativeName;
            }
            catch
            {
                // If the culture cannot be resolved, the keyboard layout's own name is shown
                // instead.
                return lang.LayoutName;
            }
        }

        // ============ معاينة Caps Lock ============

        /// <summary>تحديث شارتي لغة الكتابة و Caps Lock، وإعادة التخطيط عند التغيّر.</summary>
        private void UpdateInputHint()
        {
            // If querying the input language throws, the pill text stays empty instead of failing
            // the timer tick.
            string text = "";
            bool canSwitch = false;
            try
            {
                text = L.F("لغة الكتابة: {0}", LangName(InputLanguage.CurrentInputLanguage));
                canSwitch = InputLanguage.InstalledInputLanguages.Count > 1;
            }
            catch { }
            // The arrow is shown only when more than one language is installed, marking the pill
            // as clickable.
            if (canSwitch) text += "  ▾";

            bool caps = false;
            try { caps = Control.IsKeyLocked(Keys.CapsLock); } catch { }

            // Change detection runs before the new values are assigned. The 400 ms timer therefore
            // triggers a relayout only when the language text or the Caps Lock state actually
            // differs.
            bool changed = _langPill.Text != text || _capsPill.Visible != caps;
            _langPill.Text = text;
            _langPill.Cursor = canSwitch ? Cursors.Hand : Cursors.Default;
            _capsPill.Visible = caps;
            if (changed && _loaded) DoLayout();
        }

        /// <summary>
        /// تبديل لغة الكتابة: لغتان → تبديل مباشر، أكثر → قائمة اختيار.
        /// يعيد التركيز إلى الحقل النشط بعد ذلك.
        /// </summary>
        private void ChooseInputLanguage()
        {
            InputLanguageCollection langs;
            try { langs = InputLanguage.InstalledInputLanguages; }
            catch { return; }

            // The target is the box that has focus right now, defaulting to the first password
            // box, so that focus can be restored after switching.
            TextBox target = _box2.TextBox.Focused ? _box2.TextBox
                           : _boxName.TextBox.Focused ? _boxName.TextBox
                           : _box1.TextBox;
            // With fewer than two languages there is nothing to switch, so only focus is restored.
            if (langs == null || langs.Count < 2) { target.Focus(); return; }

            InputLanguage current = InputLanguage.CurrentInputLanguage;
            if (langs.Count == 2)
            {
                // With exactly two languages this toggles directly: if the current one is the
                // first, the second is chosen, otherwise the first.
                try { InputLanguage.CurrentInputLanguage = langs[0].Equals(current) ? langs[1] : langs[0]; }
                catch { }
                target.Focus();
                UpdateInputHint();
                return;
            }

            var menu = new ContextMenuStrip { RightToLeft = L.RightToLeft };
            foreach (InputLanguage lang in langs)
            {
                InputLanguage l = lang;
                // Each item shows the native language name and the layout name; the current
                // language is checked.
                var item = new ToolStripMenuItem(LangName(l) + "  —  " + l.LayoutName) { Checked = l.Equals(current) };
                item.Click += (s, e) =>
                {
                    try { InputLanguage.CurrentInputLanguage = l; } catch { }
                    target.Focus();
                    UpdateInputHint();
                };
                menu.Items.Add(item);
            }
            // Disposal is posted to the message queue, so the menu is not torn down while it is
            // still raising its own Closed event.
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            ThemeManager.ApplyToMenu(menu, ThemeManager.Current);
            // The menu opens just below the pill, 2 pixels under its bottom edge.
            menu.Show(_langPill, new Point(0, _langPill.Height + 2));
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is a plain field and not part of a container, so it is disposed here with
            // the form.
            if (disposing) _inputTimer.Dispose();
            base.Dispose(disposing);
        }

        // ============ عناصر مرسومة ============

        /// <summary>شارة القفل: دائرة بلون التمييز وقفل أبيض.</summary>
        private class LockBadge : Control
        {
            public Color Accent = Color.Orange;

            public LockBadge()
            {
                // All painting happens in OnPaint, and any resize forces a full redraw.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                // Clearing with the parent's colour makes the corners around the circle look
                // transparent.
                g.Clear(Parent != null ? Parent.BackColor : BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The 1-pixel margin on each side keeps the antialiased edge inside the control.
                // For a 48-pixel badge, d is 46 and the drawing unit u is 46/48, about 0.96.
                float d = Math.Min(Width, Height) - 2;
                float x = (Width - d) / 2f;
                float y = (Height - d) / 2f;
                using (var circle = new SolidBrush(Accent))
                    g.FillEllipse(circle, x, y, d, d);

                float cx = x + d / 2f;
                float cy = y + d / 2f;
                float u = d / 48f;
                using (var white = new SolidBrush(Color.White))
                using (var pen = new Pen(Color.White, 3.2f * u))
                {
                    // The shackle is the upper half of an ellipse 14u wide, drawn from 180°
                    // through 180°; the two straight lines then carry its legs down to the centre
                    // line.
                    g.DrawArc(pen, cx - 7f * u, cy - 14f * u, 14f * u, 16f * u, 180f, 180f);
                    g.DrawLine(pen, cx - 7f * u, cy - 6f * u, cx - 7f * u, cy);
                    g.DrawLine(pen, cx + 7f * u, cy - 6f * u, cx + 7f * u, cy);
                    // The lock body is a white rounded rectangle, 22u by 16u, starting 2u above
                    // the centre.
                    using (GraphicsPath body = SettingsPalette.Rounded(
                        new RectangleF(cx - 11f * u, cy - 2f * u, 22f * u, 16f * u), 3f * u))
                        g.FillPath(white, body);
                }
                // The keyhole is redrawn in the accent colour, so it looks cut out of the white
                // body.
                using (var hole = new SolidBrush(Accent))
                    g.FillEllipse(hole, cx - 2.2f * u, cy + 3f * u, 4.4f * u, 4.4f * u);
            }
        }

        /// <summary>بطاقة بزوايا مستديرة وإطار.</summary>
        private class RoundPanel : Panel
        {
            public Color CardBack = Color.White;
            public Color BorderColor = Color.Gray;

            public RoundPanel()
            {
                SetStyle(ControlStyles.ResizeRedraw, true);
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // The whole background, including the rounded corners and the border, is delegated
                // to SettingsCard.PaintCard using these two colours.
                SettingsCard.PaintCard(e.Graphics, this, CardBack, BorderColor);
            }
        }

        /// <summary>حقل إدخال بإطار يتلوّن عند التركيز.</summary>
        private class InputBox : Panel
        {
            private Color _border;
            private Color _focus;
            private Color _inner;

            public readonly TextBox TextBox = new TextBox
            {
                BorderStyle = BorderStyle.None,
                UseSystemPasswordChar = true,
                Font = new Font("Segoe UI", 12F)
            };

            public void Setup(Theme t)
            {
                _inner = t.IsDark ? ThemeManager.MixColors(t.DialogBack, Color.Black, 0.2f) : Color.White;
                _border = SettingsPalette.CardBorder(t);
                _focus = SettingsPalette.Accent(t);
                // The panel's BackColor serves as the border colour; OnPaint fills the inner
                // rectangle over it, leaving a visible frame.
                BackColor = _border;
                TextBox.BackColor = _inner;
                TextBox.ForeColor = t.InputFore;
                Controls.Add(TextBox);
                ThemeManager.FixCaretMargins(TextBox);
                // Entering or leaving the text box swaps the border colour and repaints, switching
                // between the normal and focused frame.
                TextBox.Enter += (s, e) => { BackColor = _focus; LayoutInner(); };
                TextBox.Leave += (s, e) => { BackColor = _border; LayoutInner(); };
                Click += (s, e) => TextBox.Focus();
                Resize += (s, e) => LayoutInner();
            }

            /// <summary>
            /// The panel is 18 scaled pixels taller than the text box, leaving room to centre it
            /// vertically.
            /// </summary>
            public int PreferredHeight => TextBox.PreferredHeight + DpiHelper.S(18);

            private void LayoutInner()
            {
                int inset = DpiHelper.S(10);
                // The text box is inset 10 scaled pixels horizontally, centred vertically, and
                // never narrower than 10 pixels.
                TextBox.SetBounds(inset, (Height - TextBox.Height) / 2, Math.Max(10, Width - inset * 2), TextBox.Height);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                // The border is 2 scaled pixels wide while the text box has focus, otherwise 1
                // pixel.
                int bw = TextBox.Focused ? DpiHelper.S(2) : 1;
                g.Clear(BackColor);
                using (var fill = new SolidBrush(_inner))
                    g.FillRectangle(fill, bw, bw, Width - bw * 2, Height - bw * 2);
            }
        }

        /// <summary>شارة نصية مستديرة.</summary>
        private class Pill : Control
        {
            public Color Back = Color.LightBlue;
            public Color Fore = Color.Navy;

            public Pill()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            }

            public void FitToText()
            {
                // Measured as a single line with unlimited bounds and no padding, so the width
                // grows with the text.
                Size sz = TextRenderer.MeasureText(Text ?? "", Font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // Adds 24 scaled pixels of width and 12 of height around the text.
                Size = new Size(sz.Width + DpiHelper.S(24), sz.Height + DpiHelper.S(12));
            }

            protected override void OnTextChanged(EventArgs e)
            {
                // Invalidating on every text change repaints the pill even when its size stays the
                // same.
                Invalidate();
                base.OnTextChanged(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Parent != null ? Parent.BackColor : BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A corner radius of half the height gives the pill fully rounded ends.
                using (GraphicsPath path = SettingsPalette.Rounded(
                    new RectangleF(0f, 0f, Width - 1, Height - 1), (Height - 1) / 2f))
                using (var fill = new SolidBrush(Back))
                    g.FillPath(fill, path);

                TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                // The right-to-left flag follows the app's language direction, so Arabic text
                // draws in the correct order.
                if (L.Rtl) flags |= TextFormatFlags.RightToLeft;
                TextRenderer.DrawText(g, Text, Font, ClientRectangle, Fore, flags);
            }
        }
    }
}
