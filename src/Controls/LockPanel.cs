/*
 * Fills its host with a lock screen: a rounded card centered in the panel that holds a brand mark,
 * a subtitle, a framed password box with a show/hide toggle, an input-language pill, a Caps Lock
 * pill, an error line, an unlock button and a "forgot password" link. The panel never checks the
 * password itself. Enter or the button raises UnlockRequested with the typed text, and the host
 * answers with ShowError, which shakes the frame, or with Reset. While the panel is visible, a 400
 * ms timer polls the input language and Caps Lock state through UpdateInputHint. Showing the panel
 * switches to the pinned input language, and hiding it restores the language that was active
 * before. DoLayout recomputes every position from the top down and sizes the card to fit.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelmeTor.Services;

namespace TelmeTor.Controls
{
    /// <summary>
    /// شاشة القفل داخل النافذة: لوحة مركزية بزوايا دائرية في المنتصف، ومحتوى تفاعلي:
    /// اسم البرنامج مع شارته كشعار، كلمة المرور، لغة الكتابة الحالية، تنبيه Caps Lock،
    /// وزر فتح. تغيير حجم الشاشة يعيد توسيط اللوحة تلقائياً.
    /// </summary>
    public class LockPanel : Panel
    {
        // --------- اللوحة المستديرة (RoundPanel) ---------
        private class RoundPanel : Panel
        {
            /// <summary>
            /// CardBack fills the rounded shape while BackColor clears the corners outside it;
            /// ApplyTheme sets both so the corners match the page behind the card.
            /// </summary>
            public Color CardBack = Color.White;
            public Color BorderColor = Color.LightGray;

            public RoundPanel() { SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true); }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The half-pixel inset puts the one-pixel border on pixel centers so the
                // anti-aliased edge is not clipped.
                using (GraphicsPath path = SettingsPalette.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), DpiHelper.S(14)))
                {
                    using (var b = new SolidBrush(CardBack)) g.FillPath(b, path);
                    using (var p = new Pen(BorderColor)) g.DrawPath(p, path);
                }
            }
        }

        // --------- الإطار المستديرة حول حقل كلمة المرور ---------
        private class FramePanel : Panel
        {
            /// <summary>
            /// The frame never holds focus itself, so the password box's Enter and Leave handlers
            /// set this flag to thicken and recolor the border.
            /// </summary>
            public bool Focused2;
            public Color Inner = Color.White;
            public Color Border = Color.LightGray;
            public Color Focus2Color = Color.Blue;

            public FramePanel()
            {
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
                // The I-beam matches the constructor's handler, where a click on the frame moves
                // focus into the password box.
                Cursor = Cursors.IBeam;
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // عند التركيز يصبح الخط الخارجي سميكاً وبلون التمييز.
                float w = Focused2 ? DpiHelper.S(2) : 1;
                // The path is inset by half the stroke width so the wider focused stroke stays
                // inside the bounds.
                using (GraphicsPath path = SettingsPalette.Rounded(new RectangleF(w / 2f, w / 2f, Width - w - 0.5f, Height - w - 0.5f), DpiHelper.S(8)))
                {
                    using (var b = new SolidBrush(Inner)) g.FillPath(b, path);
                    using (var p = new Pen(Focused2 ? Focus2Color : Border, w)) g.DrawPath(p, path);
                }
            }
        }

        // --------- شعار القفل: أيقونة البرنامج نفسها، مع احتياط إيموجي ---------
        private class LogoBox : Control
        {
            private Bitmap _bmp;

            public LogoBox()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
                // Any failure while building the 256x256 bitmap leaves _bmp null, and OnPaint then
                // draws the lock emoji instead.
                try
                {
                    if (AppIconProvider.Icon != null)
                        using (Icon big = new Icon(AppIconProvider.Icon, 256, 256))
                            _bmp = big.ToBitmap();
                }
                catch { _bmp = null; }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                if (_bmp == null)
                {
                    using (Font f = new Font("Segoe UI Emoji", 26f))
                        TextRenderer.DrawText(g, "🔒", f, ClientRectangle, ForeColor,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    return;
                }
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The bitmap is stretched to the whole client area without keeping its aspect
                // ratio.
                g.DrawImage(_bmp, ClientRectangle);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && _bmp != null) _bmp.Dispose();
                base.Dispose(disposing);
            }
        }

        // --------- علبة ملوّنة قابلة للنقر (لغة الكتابة / Caps Lock) ---------
        private class Pill : Control
        {
            /// <summary>
            /// OnPaint fills the capsule with Back and draws text with Fore, while BackColor only
            /// clears the corners, so themes must set these fields rather than ForeColor.
            /// </summary>
            public Color Back = Color.LightBlue;
            public Color Fore = Color.Navy;

            public Pill()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            }

            /// <summary>
            /// Measures the text on one line without padding, then adds DpiHelper.S(26) across and
            /// DpiHelper.S(12) down. DoLayout calls it before positioning, and null text is
            /// measured as an empty string.
            /// </summary>
            public void FitToText()
            {
                Size sz = TextRenderer.MeasureText(Text ?? "", Font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                Size = new Size(sz.Width + DpiHelper.S(26), sz.Height + DpiHelper.S(12));
            }

            /// <summary>
            /// The text is drawn by OnPaint, so a repaint is needed whenever it changes.
            /// </summary>
            protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A radius of half the height rounds both ends into a full capsule.
                using (GraphicsPath path = SettingsPalette.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), (Height - 1) / 2f))
                    using (var b = new SolidBrush(Back)) g.FillPath(b, path);
                TextFormatFlags fl = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
                if (L.Rtl) fl |= TextFormatFlags.RightToLeft;
                TextRenderer.DrawText(g, Text, Font, ClientRectangle, Fore, fl);
            }
        }

        private readonly RoundPanel _card = new RoundPanel();
        private readonly LogoBox _logo = new LogoBox();
        private readonly BrandMark _brand = new BrandMark { AutoWidth = false, CenterContent = true };
        private readonly Label _lblTitle = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            UseMnemonic = false,
            Font = new Font("Segoe UI", 15f, FontStyle.Bold),
        };
        private readonly Label _lblSub = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            UseMnemonic = false,
            Font = new Font("Segoe UI", 10f),
        };
        private readonly FramePanel _frame = new FramePanel();
        private readonly TextBox _txtPassword = new TextBox
        {
            BorderStyle = BorderStyle.None,
            UseSystemPasswordChar = true,
            Font = new Font("Segoe UI", 12f),
        };
        private readonly Label _btnEye = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "👁",
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Emoji", 11f),
        };
        private readonly ToolTip _tip = new ToolTip();
        private readonly Pill _pillLang = new Pill();
        private readonly Pill _pillCaps = new Pill();
        private readonly Label _lblError = new Label
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            UseMnemonic = false,
            Font = new Font("Segoe UI", 10f),
        };
        private readonly Button _btnUnlock = new Button
        {
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        private readonly LinkLabel _lnkForgot = new LinkLabel
        {
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        private readonly Timer _inputTimer = new Timer { Interval = 400 };
        /// <summary>
        /// At 16 ms a tick, the twelve displaced steps of ShakeTick last about 0.2 s.
        /// </summary>
        private readonly Timer _shakeTimer = new Timer { Interval = 16 };
        private int _shakeStep;
        private Theme _theme;
        // اللغة الحالية قبل دخول القفل — تُسترجع عند زوال القفل فقط في حالة تثبيت الوضع
        // (يُفترض أن يكون هذا الفيلد null في جميع الأحوال الأخرى).
        private InputLanguage _langBeforeLock;

        /// <summary>
        /// Both values are in unscaled units and go through DpiHelper.S before use. ShakeTick also
        /// uses Pad as the frame's resting Left, so it must stay equal to the x that DoLayout gives
        /// the frame.
        /// </summary>
        private const int CardW = 400;
        private const int Pad = 32;

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Reads the extended window style (GWL_EXSTYLE, -20) and tests WS_EX_LAYOUTRTL. It returns
        /// false before the handle exists or if the call throws.
        /// </summary>
        private static bool IsLayoutMirrored(Control c)
        {
            try { return c.IsHandleCreated && (GetWindowLong(c.Handle, -20) & 0x00400000) != 0; }
            catch { return false; }
        }

        /// <summary>طلب فتح بكلمة المرور المدخلة (يُرفع الفتح للنافذة الأم).</summary>
        public event EventHandler<string> UnlockRequested;

        /// <summary>نسيت كلمة المرور — يطلب الانتقال إلى التطبيق الأم للاسترجاع.</summary>
        public event EventHandler RecoveryRequested;

        /// <summary>اللغة المؤمّنة (معرّف الثقافة، مثل en-US أو ar-SA) لشاشة القفل؛ الفارغ = بلا تأمين.</summary>
        public string PinnedInputLanguage { get; set; }

        /// <summary>طُلب تأمين/إلغاء تأمين اللغة من الشريط السفلي (null تعني الإلغاء).</summary>
        public event EventHandler<string> PinnedInputLanguageChanged;

        public LockPanel()
        {
            Dock = DockStyle.Fill;
            RightToLeft = L.RightToLeft;

            _lblTitle.Text = L.T("TelmeTor مقفل");
            _lblSub.Text = "🔒  " + L.T("اكتب كلمة المرور للمتابعة");

            _frame.Controls.Add(_txtPassword);
            _frame.Controls.Add(_btnEye);
            // Clicking the padding around the password box still puts the caret in it.
            _frame.Click += delegate { _txtPassword.Focus(); };

            // Refreshing the hint on entry makes the pills current as soon as the field gains
            // focus, without waiting for the next timer tick.
            _txtPassword.Enter += delegate { _frame.Focused2 = true; _frame.Invalidate(); UpdateInputHint(); };
            _txtPassword.Leave += delegate { _frame.Focused2 = false; _frame.Invalidate(); };
            _txtPassword.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Suppressing the key press keeps Enter from reaching the single-line box as a
                    // character or beep before the unlock request is raised.
                    e.SuppressKeyPress = true;
                    RaiseUnlock();
                }
            };
            _txtPassword.KeyUp += delegate { UpdateInputHint(); };            // لمس Caps Lock مباشرة
            _txtPassword.TextChanged += delegate
            {
                // The length check avoids assigning Text on every keystroke once the error is
                // already cleared.
                if (_lblError.Text.Length > 0) _lblError.Text = "";
            };
            ThemeManager.FixCaretMargins(_txtPassword);

            _btnEye.Click += delegate
            {
                _txtPassword.UseSystemPasswordChar = !_txtPassword.UseSystemPasswordChar;
                _btnEye.Text = _txtPassword.UseSystemPasswordChar ? "👁" : "🙈";
                _txtPassword.Focus();
                // Focus goes back to the box and the caret moves to the end, so typing continues
                // after the existing text.
                _txtPassword.SelectionStart = _txtPassword.TextLength;
            };
            _tip.SetToolTip(_btnEye, L.T("إظهار كلمة المرور"));

            // العلبتان تحت الحقل: اللغة الحالية (النقر يفتح قائمة اختيار اللغة وتثبيتها)،
            // وتنبيه Caps Lock.
            _pillLang.Cursor = Cursors.Hand;
            _pillLang.Click += delegate { ChooseInputLanguage(); };
            _pillCaps.Text = L.T("⚠ Caps Lock مفعّل");
            // UpdateInputHint shows this pill only while Caps Lock reads as on.
            _pillCaps.Visible = false;

            _btnUnlock.Text = L.T("فتح");
            _btnUnlock.FlatAppearance.BorderSize = 0;
            _btnUnlock.Click += delegate { RaiseUnlock(); };
            _lnkForgot.Text = L.T("نسيت كلمة المرور؟");
            _lnkForgot.LinkClicked += delegate
            {
                // The handler is copied to a local before the null check so it cannot change
                // between the test and the call.
                var ev = RecoveryRequested;
                if (ev != null) ev(this, EventArgs.Empty);
            };

            // Only these eight controls are children of the card; ApplyTheme's loop over
            // _card.Controls gives each of them the card color.
            _card.Controls.AddRange(new Control[]
            {
                _brand, _lblSub, _frame, _pillLang, _pillCaps, _lblError, _btnUnlock, _lnkForgot,
            });
            Controls.Add(_card);

            _inputTimer.Tick += delegate { UpdateInputHint(); };
            _shakeTimer.Tick += delegate { ShakeTick(); };
            // On show, the pinned language is applied before UpdateInputHint so the pill names the
            // language just switched to. On hide, the timer stops before the language is restored.
            VisibleChanged += delegate
            {
                if (Visible)
                {
                    ApplyPinnedLanguage();
                    UpdateInputHint();
                    _inputTimer.Start();
                    DoLayout();
                }
                else
                {
                    _inputTimer.Stop();
                    RestoreLanguage();
                }
            };
            Resize += delegate { DoLayout(); };
        }

        /// <summary>
        /// Stacks rows downward and accumulates y. Taking D(v) as v for illustration: w = 400 and
        /// innerW = 400 - 64 = 336, the brand sits at y = 28, the subtitle at 108 and the frame at
        /// 152. The card's final height is whatever y reaches.
        /// </summary>
        private void DoLayout()
        {
            int D(int v) { return DpiHelper.S(v); }
            int w = D(CardW), pad = D(Pad), y = D(28);
            int innerW = w - 2 * pad;
            _brand.SetBounds(pad, y, innerW, D(64)); y += D(64) + D(16);
            _lblSub.SetBounds(pad, y, innerW, D(24)); y += D(24) + D(20);

            // The frame is at least D(44) tall, or taller if the box's preferred height plus D(18)
            // needs more room.
            int frameH = Math.Max(D(44), _txtPassword.PreferredHeight + D(18));
            _frame.SetBounds(pad, y, innerW, frameH);

            int btnW = D(36), sx = D(12);
            // Taking D(v) as v: 336 - 24 - 36 = 276 px for the text, never less than D(20).
            int fieldW = Math.Max(D(20), innerW - 2 * sx - btnW);
            bool rtl = L.Rtl;
            // XOR of the UI direction and the OS mirroring. In an RTL UI whose frame the OS does
            // not mirror, the eye goes to x = D(4) (left); if the OS mirrors it, the eye gets the
            // right-side coordinate, which mirroring again shows on the left. In LTR the eye
            // always appears on the right.
            bool mirrored = IsLayoutMirrored(_frame) ? !rtl : rtl;
            int btnX = mirrored ? D(4) : innerW - D(4) - btnW;
            int txtX = mirrored ? D(4) + btnW : sx;
            // The button and the box are centered vertically within the frame height.
            _btnEye.SetBounds(btnX, (frameH - btnW) / 2, btnW, btnW);
            _txtPassword.SetBounds(txtX, (frameH - _txtPassword.Height) / 2, fieldW, _txtPassword.Height);
            y += frameH + D(12);

            _pillLang.FitToText();
            _pillCaps.FitToText();
            // The language pill is capped at the inner width. When both pills are visible and do
            // not fit with the D(8) gap, it is shrunk to leave room for the Caps pill, but never
            // below D(80).
            if (_pillLang.Width > innerW) _pillLang.Width = innerW;
            if (_pillLang.Visible && _pillCaps.Visible && _pillLang.Width + D(8) + _pillCaps.Width > innerW)
                _pillLang.Width = Math.Max(D(80), innerW - D(8) - _pillCaps.Width);
            int pillH = Math.Max(_pillLang.Height, _pillCaps.Height);
            int pillGap = D(8);
            int groupW = _pillLang.Width + (_pillCaps.Visible ? pillGap + _pillCaps.Width : 0);
            // The group is centered across the full card width w, whose left edge is x = 0 inside
            // the card.
            int pillX = (w - groupW) / 2;
            _pillLang.SetBounds(pillX, y, _pillLang.Width, pillH);
            _pillCaps.SetBounds(pillX + _pillLang.Width + pillGap, y, _pillCaps.Width, pillH);
            // The Caps pill is always placed after the language pill, but when the language pill
            // is hidden it is centered on its own.
            if (!_pillLang.Visible) _pillCaps.Left = (w - _pillCaps.Width) / 2;
            y += pillH + D(6);

            _lblError.SetBounds(pad, y, innerW, D(24)); y += D(24) + D(6);
            _btnUnlock.SetBounds(pad, y, innerW, D(44)); y += D(44) + D(14);

            _lnkForgot.SetBounds(pad, y, innerW, D(24));
            y += D(24) + D(24);             // تنفّس أسفل اللوحة كي لا يلتصق «نسيت كلمة المرور؟» بحافتها
            // The card is centered in the panel, raised by D(10) and clamped at 0, so on a small
            // panel it sticks to the top-left rather than going off-screen.
            _card.SetBounds(Math.Max(0, (Width - w) / 2),
                            Math.Max(0, (Height - y) / 2 - D(10)), w, y);
            // Children move through SetBounds, so the card is invalidated to repaint its rounded
            // background.
            _card.Invalidate();
        }

        /// <summary>اسم اللغة بلغتها الأصلية من ثقافة لغة الإدخال (أو اسم التخطيط عند التعذّر).</summary>
        private static string LangName(InputLanguage lang)
        {
            // Walks up from a specific culture to its neutral parent, stopping before the
            // invariant culture, whose name is empty. For example, ar-SA becomes ar and en-US
            // becomes en, and the neutral culture's NativeName is returned. Any exception falls
            // back to the layout name.
            try
            {
                CultureInfo c = lang.Culture;
                while (!c.IsNeutralCulture && c.Parent != null && !string.IsNullOrEmpty(c.Parent.Name))
                    c = c.Parent;
                return c.NativeName;
            }
            catch { return lang.LayoutName; }
        }

        /// <summary>معرّف الثقافة الدقيق للإدخال كما يعطيه النظام (مثلاً en-US).</summary>
        private static string LangKey(InputLanguage lang)
        {
            // Returns null if the culture cannot be read; callers treat that as not pinnable or
            // not matching.
            try { return lang.Culture.Name; }
            catch { return null; }
        }

        /// <summary>يجد اللغة المثبّتة بالإعداد: مطابقة تامة أولاً، ثم بالجزء اللغوي فقط (ar-SA تعادل ar-EG).</summary>
        private static InputLanguage FindLanguage(string key)
        {
            // With key "ar-SA", an installed ar-SA is returned at once wherever it appears in the
            // list. Otherwise the first installed language whose prefix is "ar" is returned. With
            // no match, or on error, the result is null.
            if (string.IsNullOrEmpty(key)) return null;
            try
            {
                InputLanguage match = null;
                string baseName = key.Split('-')[0];
                foreach (InputLanguage l in InputLanguage.InstalledInputLanguages)
                {
                    string k = LangKey(l);
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return l;
                    if (match == null && k != null && string.Equals(k.Split('-')[0], baseName, StringComparison.OrdinalIgnoreCase))
                        match = l;
                }
                return match;
            }
            catch { return null; }
        }

        private bool IsPinned(InputLanguage lang)
        {
            // Compares the full culture name only, so a language that FindLanguage chose by prefix
            // match is not shown as pinned.
            return lang != null && !string.IsNullOrEmpty(PinnedInputLanguage)
                   && string.Equals(LangKey(lang), PinnedInputLanguage, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>يبدّل لغة الكتابة إلى اللغة المثبّتة ويحفظ السابقة لاسترجاعها عند زوال القفل.</summary>
        private void ApplyPinnedLanguage()
        {
            InputLanguage pin = FindLanguage(PinnedInputLanguage);
            if (pin == null) return;
            try
            {
                InputLanguage cur = InputLanguage.CurrentInputLanguage;
                // If the pinned language is already active, _langBeforeLock is left as it was and
                // there is nothing to restore on hide.
                if (pin.Equals(cur)) return;
                _langBeforeLock = cur;
                InputLanguage.CurrentInputLanguage = pin;
            }
            catch { }
        }

        private void RestoreLanguage()
        {
            // The field is cleared before switching, so a second hide or a failed switch never
            // restores again; with nothing saved, the language is left unchanged.
            InputLanguage prev = _langBeforeLock;
            _langBeforeLock = null;
            if (prev == null) return;
            try { InputLanguage.CurrentInputLanguage = prev; }
            catch { }
        }

        /// <summary>
        /// Each call builds a new menu below the language pill, with one checked entry per
        /// installed language when more than one exists, then a pin or unpin entry for the current
        /// language.
        /// </summary>
        private void ChooseInputLanguage()
        {
            InputLanguageCollection list;
            InputLanguage curLang;
            try
            {
                list = InputLanguage.InstalledInputLanguages;
                curLang = InputLanguage.CurrentInputLanguage;
            }
            catch { return; }
            // If the languages cannot be read, or none are installed, no menu opens.
            if (list == null || list.Count == 0) return;

            var menu = new ContextMenuStrip { RightToLeft = L.RightToLeft };
            if (list.Count > 1)
            {
                foreach (InputLanguage l in list)
                {
                    InputLanguage lang = l;
                    var item = new ToolStripMenuItem(LangName(lang) + "  —  " + lang.LayoutName + (IsPinned(lang) ? "   📌" : ""))
                    {
                        Checked = lang.Equals(curLang),
                    };
                    item.Click += delegate
                    {
                        // A failed switch is ignored; focus returns to the password box and the
                        // pills refresh to show the outcome.
                        try { InputLanguage.CurrentInputLanguage = lang; } catch { }
                        _txtPassword.Focus();
                        UpdateInputHint();
                    };
                    menu.Items.Add(item);
                }
                menu.Items.Add(new ToolStripSeparator());
            }

            // تثبيت/إلغاء تثبيت اللغة الحالية لشاشة القفل.
            if (IsPinned(curLang))
            {
                // Unpinning passes null, which SetPinned forwards unchanged to
                // PinnedInputLanguageChanged.
                menu.Items.Add(L.T("إلغاء تثبيت لغة الكتابة"), null, delegate { SetPinned(null); });
            }
            else
            {
                string key = LangKey(curLang);
                var pinItem = menu.Items.Add("📌  " + L.F("تثبيت «{0}» لشاشة القفل", LangName(curLang)), null, delegate { SetPinned(key); });
                // A current language without a readable culture name cannot be pinned, so its
                // entry is disabled.
                pinItem.Enabled = key != null;
            }

            // Disposal is posted with BeginInvoke so the menu is not disposed inside its own
            // Closed handler.
            menu.Closed += delegate { BeginInvoke((MethodInvoker)(() => menu.Dispose())); };
            ThemeManager.ApplyToMenu(menu, ThemeManager.Current);
            menu.Show(_pillLang, new Point(0, _pillLang.Height));
        }

        /// <summary>
        /// Pinning records the current language's key, so no switch is needed here; the new value
        /// is only applied by ApplyPinnedLanguage on the next show.
        /// </summary>
        private void SetPinned(string key)
        {
            PinnedInputLanguage = key;
            _langBeforeLock = null;   // الإلغاء الصريح يقدّم على استرجاع اللغة السابقة عند زوال القفل لاحقاً
            var ev = PinnedInputLanguageChanged;
            if (ev != null) ev(this, key);
            _txtPassword.Focus();
            UpdateInputHint();
        }

        /// <summary>
        /// If reading the language throws, input stays empty and the language pill is hidden; if
        /// reading Caps Lock throws, the Caps pill is hidden.
        /// </summary>
        private void UpdateInputHint()
        {
            string input = "";
            int count = 0;
            try
            {
                InputLanguage lang = InputLanguage.CurrentInputLanguage;
                count = InputLanguage.InstalledInputLanguages.Count;
                input = L.F("لغة الكتابة: {0}", LangName(lang)) + (IsPinned(lang) ? "  📌" : "") + "  ▾";
            }
            catch { }
            bool caps = false;
            try { caps = Control.IsKeyLocked(Keys.Capital); } catch { }

            bool dirty = false;
            if (_pillLang.Text != input) { _pillLang.Text = input; dirty = true; }
            if (_pillLang.Visible != input.Length > 0) { _pillLang.Visible = input.Length > 0; dirty = true; }
            if (_pillCaps.Visible != caps) { _pillCaps.Visible = caps; dirty = true; }
            // بلا لغات مثبّتة لا قائمة، فلا داعي لتلميح اليد.
            if (count < 1) _pillLang.Cursor = Cursors.Default;
            // Relayout happens only when a pill's text or visibility changed, so the 400 ms
            // polling does not move controls on every tick.
            if (dirty) DoLayout();
        }

        private void RaiseUnlock()
        {
            var ev = UnlockRequested;
            // The raw text is handed to the host; the panel does no checking or clearing of its
            // own.
            if (ev != null) ev(this, _txtPassword.Text);
        }

        public void Reset()
        {
            _txtPassword.Text = "";
            // Masking and the eye glyph are restored together so the toggle state matches what is
            // shown.
            _txtPassword.UseSystemPasswordChar = true;
            _btnEye.Text = "👁";
            _lblError.Text = "";
            DoLayout();   // يعيد تخطيط قد رفعه ظهور رسالة الخطأ قبل هذا
        }

        public void ShowError(string message)
        {
            _lblError.Text = message;
            // Selecting the text lets the next keystroke replace it, which also clears the error
            // through the TextChanged handler.
            _txtPassword.SelectAll();
            _txtPassword.Focus();
            // Restarting from step 0 means a repeated error begins a full new shake.
            _shakeStep = 0;
            _shakeTimer.Start();
        }

        private void ShakeTick()
        {
            _shakeStep++;
            int basePad = DpiHelper.S(Pad);
            if (_shakeStep > 12)
            {
                _shakeTimer.Stop();
                _frame.Left = basePad;
                return;
            }
            // sin(step·π/2) cycles 1, 0, −1, 0, so the frame swings right, center, left, center,
            // while 1 − step/13 shrinks the swing. Step 1 moves it about 0.92·S(6), step 3 about
            // −0.77·S(6), and the cast truncates toward zero.
            _frame.Left = basePad + (int)(Math.Sin(_shakeStep * Math.PI / 2)
                                          * DpiHelper.S(6) * (1 - _shakeStep / 13.0));
        }

        public void FocusPassword() { _txtPassword.Focus(); }

        /// <summary>
        /// The pills and frames read their own color fields at paint time, so the final
        /// Invalidate(true) is what makes every child repaint with the new theme.
        /// </summary>
        public void ApplyTheme(Theme t)
        {
            _theme = t;
            Color bg = t.ContentBack;
            // البطاقة أفتح قليلاً من الخلفية في الوضع الداكن، وبيضاء في الفاتح.
            Color card = t.IsDark ? ThemeManager.MixColors(bg, Color.White, 0.05f) : Color.White;
            Color acc = SettingsPalette.Accent(t);
            BackColor = bg;
            _card.BackColor = bg;
            _card.CardBack = card;
            _card.BorderColor = SettingsPalette.CardBorder(t);
            // This gives every card child the card color first. The lines below then override the
            // frame contents, which are children of the frame rather than the card.
            foreach (Control c in _card.Controls) c.BackColor = card;
            _lblTitle.ForeColor = t.DialogFore;
            _brand.ApplyTheme(t);
            _lblSub.ForeColor = SettingsPalette.Muted(t);
            // In dark themes the field is the card color mixed with black at 0.25; in light themes
            // it is a fixed near-white.
            Color fieldBg = t.IsDark ? ThemeManager.MixColors(card, Color.Black, 0.25f) : Color.FromArgb(248, 250, 252);
            _frame.Inner = fieldBg;
            _frame.Border = SettingsPalette.CardBorder(t);
            _frame.Focus2Color = acc;
            _frame.BackColor = card;
            _txtPassword.BackColor = fieldBg;
            _txtPassword.ForeColor = t.InputFore;
            _btnEye.BackColor = fieldBg;
            _btnEye.ForeColor = SettingsPalette.Muted(t);
            _pillLang.Back = SettingsPalette.PillBack(t);
            _pillLang.Fore = SettingsPalette.PillFore(t);
            // The Caps pill and the error text use fixed colors chosen per dark or light theme
            // rather than palette values.
            _pillCaps.Back = t.IsDark ? Color.FromArgb(69, 45, 10) : Color.FromArgb(254, 243, 199);
            _pillCaps.Fore = t.IsDark ? Color.FromArgb(251, 191, 36) : Color.FromArgb(146, 64, 14);
            _lblError.ForeColor = t.IsDark ? Color.FromArgb(248, 113, 113) : Color.FromArgb(220, 38, 38);
            _btnUnlock.BackColor = acc;
            _btnUnlock.ForeColor = Color.White;
            _btnUnlock.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(acc, Color.White, 0.12f);
            _btnUnlock.FlatAppearance.MouseDownBackColor = ThemeManager.MixColors(acc, Color.Black, 0.12f);
            Color link = t.IsDark ? Color.FromArgb(147, 197, 253) : Color.FromArgb(37, 99, 235);
            _lnkForgot.LinkColor = link;
            _lnkForgot.ActiveLinkColor = link;
            _lnkForgot.VisitedLinkColor = link;
            // The hint is refreshed so the pill text and layout are redone under the new theme.
            UpdateInputHint();
            Invalidate(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timers, the tooltip, the logo and the title are not children of the panel, so
                // they are disposed here by hand.
                _logo.Dispose(); _lblTitle.Font.Dispose(); _lblTitle.Dispose();
                _inputTimer.Dispose();
                _shakeTimer.Dispose();
                _tip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
