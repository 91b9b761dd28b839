/*
 * Draws a self-painted account section for the settings dialog. Rebuild reads the current
 * AccountService state and lays out a flat list of Item records with final positions, and OnPaint
 * only walks that list. Rebuild picks one of three layouts: a spinner state while signing in or
 * waiting for the browser, a signed-in summary with the license text and account buttons, or a
 * sign-in form with one button per provider. It runs on handle creation, on width and direction
 * changes, on AccountService.Changed and around the copy-link confirmation, and it sets the
 * control's height to the content, which SetBoundsCore then pins. Mouse handlers hit-test the same
 * list for hover highlighting and click actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Controls
{
    /// <summary>
    /// لوحة حساب TelmeTor داخل مربع حوار الإعدادات: تسجيل الدخول أو حسابي.
    /// رسم مباشر مثل باقي عناصر الحوار.
    /// </summary>
    public class AccountPanel : Control
    {
        /// <summary>
        /// Kind selects how OnPaint draws an item. HitTest does not look at Kind; it only looks at
        /// whether Click is set.
        /// </summary>
        private enum Kind { Text, Button, Avatar, Spinner, Divider, Icon }
        /// <summary>
        /// Style is read only for Button items. Link draws bare accent text, Primary draws a filled
        /// accent shape with white text, and Secondary and Provider draw an outlined card-coloured
        /// shape, with Provider adding an icon on the leading side.
        /// </summary>
        private enum Style { Provider, Primary, Secondary, Link }

        /// <summary>
        /// R is stored already mirrored by X, so painting and hit-testing use it as is, with no
        /// further right-to-left handling.
        /// </summary>
        private class Item
        {
            public Kind K;
            public Rectangle R;
            public string Text;
            public Font Font;
            /// <summary>
            /// A null colour means the theme foreground, resolved at paint time.
            /// </summary>
            public Color? Color;
            public bool Wrap;
            /// <summary>
            /// Provider key such as "google", read by DrawProviderIcon for Icon items and for
            /// Provider buttons.
            /// </summary>
            public string Icon;
            public Style Style;
            public Action Click;
        }

        /// <summary>
        /// Cleared and refilled by every Rebuild. List order is paint order, and HitTest searches
        /// from the end so a later item wins where two overlap.
        /// </summary>
        private readonly List<Item> _items = new List<Item>();
        /// <summary>
        /// Points into _items, so Rebuild resets it whenever the list is cleared.
        /// </summary>
        private Item _hover;
        /// <summary>
        /// Start angle of the spinner arc in degrees. At 24 degrees per 50 ms tick, one turn takes
        /// 15 ticks, that is 750 ms.
        /// </summary>
        private float _angle;
        /// <summary>
        /// Enabled only while Rebuild finds a busy or waiting state.
        /// </summary>
        private readonly Timer _spin = new Timer { Interval = 50 };
        private Image _avatar;
        /// <summary>
        /// Width the current layout was built for. It starts at -1 so the first resize always
        /// rebuilds, and OnResize compares against it so that height-only changes do not rebuild.
        /// </summary>
        private int _builtWidth = -1;
        /// <summary>
        /// Height chosen by the last Rebuild. While it is zero, SetBoundsCore accepts whatever
        /// height it is given.
        /// </summary>
        private int _wantHeight;
        /// <summary>
        /// The copy button shows its confirmation label until this moment. The default value lies
        /// in the past, so the normal label shows.
        /// </summary>
        private DateTime _copiedUntil;
        /// <summary>
        /// Created on the first successful copy and reused for later copies.
        /// </summary>
        private Timer _copyTimer;

        /// <summary>
        /// Panel-owned fonts, all released in Dispose. The avatar letter and icon fonts are created
        /// per paint instead.
        /// </summary>
        private readonly Font _title = new Font("Segoe UI Semibold", 12f);
        private readonly Font _name = new Font("Segoe UI Semibold", 13f);
        private readonly Font _body = new Font("Segoe UI", 9.75f);
        private readonly Font _btn = new Font("Segoe UI Semibold", 10f);
        private readonly Font _link = new Font("Segoe UI Semibold", 9.75f);
        private readonly Font _linkHover = new Font("Segoe UI Semibold", 9.75f, FontStyle.Underline);

        public AccountPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The panel never takes focus; its buttons respond to the mouse only.
            SetStyle(ControlStyles.Selectable, false);
            Tag = "group";
            Margin = new Padding(0, 4, 0, 4);
            // Rebuild keeps whatever width the control has and replaces this height with the
            // measured content height.
            Size = new Size(400, 300);
            _spin.Tick += (s, e) =>
            {
                // The modulo keeps the angle in the range 0 to 360.
                _angle = (_angle + 24f) % 360f;
                // Only the spinner's rectangle is invalidated, so each tick repaints the arc and
                // not the whole panel.
                foreach (var it in _items)
                    if (it.K == Kind.Spinner) Invalidate(it.R);
            };
        }

        /// <summary>وضع البوابة: نصوص تطلب تسجيل الدخول للمتابعة.</summary>
        public bool GateMode { get; set; }

        /// <summary>
        /// Every layout and drawing branch that depends on direction reads this single flag.
        /// </summary>
        private bool Rtl { get { return RightToLeft == RightToLeft.Yes; } }

        /// <summary>
        /// Each design-pixel constant in this class passes through S, so spacing follows
        /// DpiHelper's scaling.
        /// </summary>
        private static int S(int v)
        {
            return DpiHelper.S(v);
        }

        private int X(int x, int w)
        {
            // Mirrors a box across the control. For example, with Width 400, x 0 and w 56,
            // right-to-left gives 344, so the box's right edge meets the control's right edge.
            return Rtl ? Width - x - w : x;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // نعكس المواضع بأنفسنا في RTL، فنزيل عكس التخطيط عن النافذة.
            try
            {
                var ex = GetWindowLong(Handle, -20); // GWL_EXSTYLE
                const int WS_EX_LAYOUTRTL = 0x00400000;
                // Only the layout bit is cleared; the other extended style bits are written back
                // unchanged.
                if ((ex & WS_EX_LAYOUTRTL) != 0)
                    SetWindowLong(Handle, -20, ex & ~WS_EX_LAYOUTRTL);
            }
            catch { }
            // Subscribe before the first Rebuild and refresh so a change raised by RefreshAsync is
            // not missed; Dispose removes this handler again. A handle made anew subscribes once.
            AccountService.Changed -= OnAccountChanged;
            AccountService.Changed += OnAccountChanged;
            // The first layout uses the state already cached in AccountService. If RefreshAsync
            // later raises Changed, OnAccountChanged lays the panel out again.
            Rebuild();
            AccountService.RefreshAsync(false);
        }

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int value);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                AccountService.Changed -= OnAccountChanged; // لا تسرّب في الحوارات المتكررة
                // _copyTimer is not released here; CopySignInLink hooks the Disposed event to
                // release it.
                _spin.Dispose();
                if (_avatar != null) _avatar.Dispose();
                _title.Dispose(); _name.Dispose(); _body.Dispose(); _btn.Dispose();
                _link.Dispose(); _linkHover.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnAccountChanged()
        {
            // Changed can arrive after the dialog has closed or before a handle exists, and
            // BeginInvoke needs a live handle.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                // The event may be raised off the UI thread, so the rebuild is posted there. The
                // catch absorbs a handle destroyed between the check and the call.
                if (InvokeRequired) BeginInvoke(new Action(Rebuild));
                else Rebuild();
            }
            catch { }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Rebuild sets Height itself, which raises OnResize again. The width is unchanged at
            // that point, so this check stops a rebuild loop.
            if (Width != _builtWidth) Rebuild();
        }

        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            // نُثبّت الارتفاع الذي حسبناه: مربع الحوار يضبطه وإلا قصّ المحتوى.
            if (_wantHeight > 0) height = _wantHeight;
            // Any height proposed by a parent layout is replaced, so only Rebuild's own assignment
            // changes the height.
            base.SetBoundsCore(x, y, width, height, specified);
        }

        protected override void OnRightToLeftChanged(EventArgs e)
        {
            base.OnRightToLeftChanged(e);
            // Positions are stored already mirrored, so a direction change needs a full new
            // layout.
            Rebuild();
        }

        // ---------- بناء العناصر حسب الحالة ----------

        private void Rebuild()
        {
            // With no usable width, the method returns before clearing anything, so the previous
            // items stay as they were.
            if (IsDisposed || Width <= 0) return;
            _builtWidth = Width;
            _items.Clear();
            _hover = null;

            int w = Width;
            int y = S(6);
            bool busy = AccountService.Busy;
            bool signedIn = AccountService.IsSignedIn;
            // Busy is tested first below, so busy wins over signed in. Waiting only counts when
            // not signed in.
            bool waiting = !signedIn && AccountService.IsWaiting;

            // The avatar image is dropped on every pass and reloaded only in the signed-in branch,
            // so other states hold no image.
            if (_avatar != null)
            {
                _avatar.Dispose();
                _avatar = null;
            }

            // Busy shows only the spinner and title. Waiting also shows the explanation and three
            // buttons.
            if (busy || waiting)
            {
                int spot = S(26);
                _items.Add(new Item { K = Kind.Spinner, R = new Rectangle(X(0, spot), y + S(1), spot, spot) });
                y += AddText(busy ? L.T("جارٍ تسجيل الدخول…") : L.T("أكمل الدخول في المتصفح…"),
                             _title, null, spot + S(12), y, w - spot - S(12), false);
                // The next row must clear the spinner. At scale 1, a title measuring 20 gives y =
                // 26, which is raised to 6 + 26 = 32 and then to 38.
                y = Math.Max(y, S(6) + spot) + S(6);
                if (!busy)
                {
                    y += AddText(L.T("فتحنا صفحة الدخول في متصفحك. بعد الدخول يعود TelmeTor وحده."),
                                 _body, Muted, 0, y, w, true) + S(14);
                    // The button is created before its Click is set because the action passes the
                    // item itself to PickBrowser as the picker's anchor.
                    Item reopen = Btn(L.T("فتح المتصفح مرة أخرى"), Style.Primary, null);
                    reopen.Click = () => PickBrowser(reopen, L.T("فتح صفحة الدخول في:"), AccountService.ReopenBrowser);
                    // The copy label is chosen at build time from _copiedUntil. The copy timer's
                    // later Rebuild, run after that moment, restores the normal label.
                    y = AddButtonRow(y, reopen,
                                        Btn(DateTime.Now < _copiedUntil ? L.T("تم النسخ ✓") : L.T("نسخ رابط الدخول"),
                                            Style.Secondary, CopySignInLink),
                                        Btn(L.T("إلغاء"), Style.Secondary, AccountService.CancelSignIn));
                }
            }
            else if (signedIn)
            {
                AccountInfo a = AccountService.Current;
                // May give null, in which case DrawAvatar paints the initial letter instead.
                _avatar = AccountService.LoadAvatar();

                int av = S(56);
                _items.Add(new Item { K = Kind.Avatar, R = new Rectangle(X(0, av), y, av, av), Text = Initial(a) });
                // The text column starts 16 design px past the avatar. Its x values are
                // left-to-right offsets that X mirrors.
                int textX = av + S(16);
                int tw = w - textX;
                int ty = y + S(2);
                // The name line falls back to the email. The next line adds the email only when a
                // name was shown, so the email never appears twice.
                ty += AddText(string.IsNullOrWhiteSpace(a.Name) ? (a.Email ?? "") : a.Name, _name, null, textX, ty, tw, false);
                if (!string.IsNullOrWhiteSpace(a.Email) && !string.IsNullOrWhiteSpace(a.Name))
                    ty += AddText(a.Email, _body, Muted, textX, ty, tw, false);

                // الدخول يتم — بالمتصفح — بحساب Google/Github/Facebook، وهو ما يُحفظ.
                int iw = S(16);
                // The icon sits 3 px below the line top while its text sits 1 px below, keeping
                // the two roughly level.
                _items.Add(new Item { K = Kind.Icon, R = new Rectangle(X(textX, iw), ty + S(3), iw, iw), Icon = a.Provider });
                ty += AddText(L.F("دخلت بحساب {0}", ProviderName(a.Provider)), _body, Muted, textX + iw + S(6),
                              ty + S(1), tw - iw - S(6), false) + S(1);
                // Continues below whichever is taller: the avatar or the text column.
                y = Math.Max(y + av, ty) + S(14);

                _items.Add(new Item { K = Kind.Divider, R = new Rectangle(0, y, w, 1) });
                y += S(12);

                // With returnWidth the call gives the label's width and not its height, so the
                // license value can start on the same row. y is advanced only by the value's
                // height.
                int lw = AddText(L.T("الرخصة:"), _btn, null, 0, y, w, false, true);
                y += AddText(LicenseText(a), _body, null, lw + S(8), y + S(1), w - lw - S(8), true) + S(16);

                y = AddButtonRow(y, Btn(L.T("إدارة الحساب"), Style.Primary, AccountService.OpenAccountPage),
                                    Btn(L.T("تسجيل الخروج"), Style.Secondary, ConfirmSignOut));
            }
            else
            {
                // GateMode changes only these two texts; the provider buttons are the same either
                // way.
                y += AddText(GateMode ? L.T("سجّل دخولك للمتابعة") : L.T("سجّل دخولك لربط TelmeTor بحسابك"),
                             _title, null, 0, y, w, true) + S(2);
                y += AddText(GateMode
                             ? L.T("سجّل الدخول بحسابك لاستخدام TelmeTor.")
                             : L.T("حسابك يحفظ رخصتك وفريقك على الموقع."),
                             _body, Muted, 0, y, w, true) + S(14);

                // Provider buttons are capped at 340 design px and anchored to the leading edge.
                int btnW = Math.Min(w, S(340));
                int btnH = S(40);
                foreach (string provider in new[] { "google", "facebook", "github", "email" })
                {
                    // Copied per iteration so each lambda captures its own key.
                    string prov = provider;
                    var b = new Item { K = Kind.Button, Style = Style.Provider, Icon = provider,
                                       R = new Rectangle(X(0, btnW), y, btnW, btnH) };
                    b.Text = provider == "email"
                        ? L.T("المتابعة بالبريد الإلكتروني")
                        : L.F("المتابعة بحساب {0}", ProviderName(provider));
                    // The lambda captures b so the browser picker opens anchored to the clicked
                    // button. Provider buttons pass false, while the create-account link below
                    // passes "email" with true.
                    b.Click = () => PickBrowser(b, prov == "email"
                        ? L.T("المتابعة بالبريد الإلكتروني في:")
                        : L.F("المتابعة بحساب {0} في:", ProviderName(prov)),
                        () => AccountService.StartSignIn(prov, false));
                    _items.Add(b);
                    y += btnH + S(10);
                }

                y += S(2);
                // The label's returned width places the link directly after it on the same line. y
                // then advances by the link's height only.
                int textW = AddText(L.T("ليس لديك حساب؟"), _body, Muted, 0, y, w, false, true);
                string createText = L.T("إنشاء حساب");
                // Measured with NoPadding, the same flags DrawButton uses for Link text, so the
                // rectangle fits the drawn text plus 2 px.
                Size createSize = TextRenderer.MeasureText(createText, _link, new Size(int.MaxValue, int.MaxValue),
                                   TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                var createItem = new Item
                {
                    K = Kind.Button,
                    Style = Style.Link,
                    Text = createText,
                    R = new Rectangle(X(textW + S(6), createSize.Width + S(2)), y, createSize.Width + S(2), createSize.Height)
                };
                createItem.Click = () => PickBrowser(createItem, L.T("إنشاء حساب في:"),
                    () => AccountService.StartSignIn("email", true));
                _items.Add(createItem);
                y += createSize.Height + S(4);
            }

            // The error shows under the waiting layout and the sign-in form, never while busy or
            // signed in.
            if (!signedIn && !busy && !string.IsNullOrEmpty(AccountService.LastError))
            {
                y += S(10);
                y += AddText(AccountService.LastError, _body, ErrorColor, 0, y, w, true);
            }

            // Tied to the same condition that added the spinner item.
            _spin.Enabled = busy || waiting;
            int h = y + S(8);
            // Set before Height is assigned because SetBoundsCore replaces any height with
            // _wantHeight. In the other order, the old height would be forced back.
            _wantHeight = h;
            if (Height != h) Height = h; // يُخطر مربع الحوار فيضبط نفسه حول اللوحة
            // Hover was cleared above, so the hand cursor would otherwise linger over a dropped
            // item.
            Cursor = Cursors.Default;
            Invalidate();
        }

        private Item Btn(string text, Style style, Action click)
        {
            // Leaves R empty. AddButtonRow assigns it and adds the item to _items; a Btn result
            // not passed there is never shown or hit.
            return new Item { K = Kind.Button, Style = style, Text = text, Click = click };
        }

        /// <summary>يثبّت الأزرار في صف؛ إن لم تتسع الجانب في سطر ثانٍ.</summary>
        private int AddButtonRow(int y, params Item[] buttons)
        {
            // x is a left-to-right offset within the current row and resets to 0 when the row
            // wraps.
            int x = 0;
            int h = S(34);
            foreach (Item b in buttons)
            {
                Size sz = TextRenderer.MeasureText(b.Text, _btn, new Size(int.MaxValue, int.MaxValue),
                              TextFormatFlags.NoPrefix);
                // Width is the text width plus 28, with a floor of 110. Text measuring 60 gives
                // 110, and text measuring 120 gives 148.
                int w = Math.Max(S(110), sz.Width + S(28));
                // Only a button that is not first on its row wraps, so a single button wider than
                // the panel keeps its own row.
                if (x > 0 && x + w > Width) { x = 0; y += h + S(8); }
                b.R = new Rectangle(X(x, w), y, w, h);
                _items.Add(b);
                x += w + S(10);
            }
            // Returns the y just below the last row plus a 4 px gap.
            return y + h + S(4);
        }

        /// <summary>سطر «فتح في: [المتصفح] ▾» — النقر يفتح قائمة بمتصفحات الجهاز.</summary>
        private int AddBrowserLine(int y, bool reopen)
        {
            int labelW = AddText(L.T("فتح في:"), _body, Muted, 0, y, Width, false, true);
            string current;
            // Any exception while reading the name, including a null browser, falls back to the
            // default-browser label.
            try { current = AccountService.PreferredBrowser.Name; }
            catch { current = L.T("المتصفح الافتراضي"); }
            string text = current + "  ▾";
            // At least 60 design px remain for the browser name even when the label is very wide.
            int avail = Math.Max(S(60), Width - labelW - S(6));
            Size sz = TextRenderer.MeasureText(text, _link, new Size(int.MaxValue, int.MaxValue),
                          TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            int w = Math.Min(avail, sz.Width + S(2));
            var item = new Item { K = Kind.Button, Style = Style.Link, Text = text,
                                  R = new Rectangle(X(labelW + S(6), w), y, w, sz.Height) };
            item.Click = () => ShowBrowserMenu(item, reopen);
            _items.Add(item);
            return y + sz.Height + S(4);
        }

        /// <summary>قائمة «المتصفحات المثبّتة في الجهاز» لتحديد المتصفح الذي يُفتح فيه الدخول.</summary>
        private void ShowBrowserMenu(Item anchor, bool reopen)
        {
            // The check margin marks the browser whose id equals the stored preference.
            var menu = new ContextMenuStrip { RightToLeft = L.RightToLeft, ShowCheckMargin = true, ShowImageMargin = false };
            string chosen = AccountService.PreferredBrowserId;
            foreach (AccountService.BrowserChoice b in AccountService.Browsers(true))
            {
                string id = b.Id;
                var item = new ToolStripMenuItem(b.Name) { Checked = id == chosen };
                // id is copied per iteration, so each menu entry sets its own browser.
                item.Click += (s, e) => AccountService.SetBrowser(id, reopen);
                menu.Items.Add(item);
            }
            try { ThemeManager.ApplyToMenu(menu, ThemeManager.Current); } catch { }
            // Disposal is posted so the menu is not released while it is still raising Closed.
            menu.Closed += (s, e) => { try { BeginInvoke(new Action(menu.Dispose)); } catch { } };
            // The menu opens 2 px below the anchor, at its right edge in right-to-left mode and
            // its left edge otherwise.
            menu.Show(this, new Point(Rtl ? anchor.R.Right : anchor.R.Left, anchor.R.Bottom + S(2)));
        }

        /// <summary>يسأل عن المتصفح إن كان في الجهاز أكثر من خيار، ثم ينفّذ الإجراء.</summary>
        private void PickBrowser(Item anchor, string title, Action action)
        {
            List<AccountService.BrowserChoice> browsers = AccountService.Browsers(true);
            // متصفح واحد أو اثنان هما «الافتراضي» وهو نفسه (Edge عادةً): لا نسأل — النافذة
            // التي تقفز فجأة قبل فتح Google كانت تربك المستخدم.
            if (browsers.Count <= 2)
            {
                // With exactly two entries, the one at index 1 is stored as preferred before the
                // action runs. With zero or one, the preference is left unchanged.
                if (browsers.Count == 2) AccountService.PreferredBrowserId = browsers[1].Id;
                action();
                return;
            }

            // The action runs inside the callback, after the chosen id is stored and logged.
            BrowserPicker.Show(this, anchor.R, title, b =>
            {
                AccountService.PreferredBrowserId = b.Id;
                AppLog.Info("Account: browser = " + b.Id);
                action();
            });
        }

        /// <summary>ينسخ رابط الدخول إلى الحافظة.</summary>
        private void CopySignInLink()
        {
            string url = AccountService.PendingUrl;
            // With no pending link there is nothing to copy, so the panel only relays out for the
            // current state.
            if (string.IsNullOrEmpty(url))
            {
                Rebuild();
                return;
            }
            // On a clipboard failure the error is logged and the method returns before the
            // confirmation label is set.
            try { Clipboard.SetText(url); }
            catch (Exception ex) { AppLog.Error("AccountPanel.Copy", ex); return; }
            AppLog.Info("Account: sign-in link copied");
            // The confirmation lasts 2 s, while the timer fires after 2.1 s. When it rebuilds,
            // DateTime.Now is already past _copiedUntil, so the normal label returns.
            _copiedUntil = DateTime.Now.AddSeconds(2);
            // نغيّر الزر لحظةً ثم نعيده — مؤقت يُبنى مرة ويُرمى مع اللوحة.
            if (_copyTimer == null)
            {
                _copyTimer = new Timer { Interval = 2100 };
                _copyTimer.Tick += (s, e) => { _copyTimer.Stop(); Rebuild(); };
                Disposed += (s, e) => { _copyTimer.Dispose(); };
            }
            // Stop then Start restarts the countdown, so repeated clicks keep the confirmation
            // until 2.1 s after the last one.
            _copyTimer.Stop();
            _copyTimer.Start();
            Rebuild();
        }

        /// <summary>
        /// نقطة دخول موحّدة لنشر العناصر — تُعيد الارتفاع المشغول وتُعيّن المستطيل (RTL صحيح دائماً).
        /// </summary>
        private int AddText(string text, Font font, Color? color, int x, int y, int maxW,
                            bool wrap, bool returnWidth = false)
        {
            // Every text gets at least 40 design px, even when the caller's remaining width is
            // smaller or negative.
            maxW = Math.Max(S(40), maxW);
            TextFormatFlags flags = TextFormatFlags.NoPrefix | (wrap ? TextFormatFlags.WordBreak
                                                                    : TextFormatFlags.SingleLine);
            // Wrapped text is measured against maxW to get its line count. Single-line text is
            // measured unbounded and then clipped to maxW, and OnPaint adds an ellipsis for any
            // overflow.
            Size used = TextRenderer.MeasureText(text ?? "", font,
                            new Size(wrap ? maxW : int.MaxValue, int.MaxValue), flags);
            // Wrapped text takes the full width so right-aligned lines reach the edge. A 120 px
            // single line with maxW 300 gets a 120 px rectangle placed by X.
            int w = wrap ? maxW : Math.Min(maxW, used.Width);
            _items.Add(new Item { K = Kind.Text, Text = text ?? "", Font = font, Color = color,
                                  Wrap = wrap, R = new Rectangle(X(x, w), y, w, used.Height) });
            return returnWidth ? w : used.Height;
        }

        internal static string ProviderName(string provider)
        {
            // The match ignores case. Null, "email" and any unknown key all give the localised
            // email label.
            switch ((provider ?? "").ToLowerInvariant())
            {
                case "google":   return "Google";
                case "facebook": return "Facebook";
                case "github":   return "GitHub";
                default:         return L.T("البريد الإلكتروني");
            }
        }

        private static string Initial(AccountInfo a)
        {
            string name = !string.IsNullOrWhiteSpace(a.Name) ? a.Name.Trim() : (a.Email ?? "").Trim();
            // Uses the first character of the trimmed name, or of the email when the name is
            // blank, and "?" when both are empty.
            return name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?";
        }

        internal static string LicenseText(AccountInfo a)
        {
            DateTime? exp      = LicenseManager.ExpiresOf(a);
            string    type     = (LicenseManager.TypeOf(a) ?? "").ToLowerInvariant();
            bool      needsNet = LicenseManager.NeedsOnlineCheck(a);

            // The online-check notice overrides every type and expiry.
            if (needsNet)
                return L.T("اتصل بالإنترنت لتجديد الرخصة");

            if (type == "trial")
            {
                if (!exp.HasValue) return L.T("تجربة");
                // Remaining days are rounded up and never go below zero: 1.2 days left shows 2,
                // and a past expiry shows 0.
                int days = Math.Max(0, (int)Math.Ceiling((exp.Value - LicenseManager.TrustedNow).TotalDays));
                return L.F("تجربة — باقٍ {0} يوماً", days);
            }

            string label = type == "standard" ? L.T("عادية")
                         : type == "team"     ? L.T("فريق")
                         : type == "free"     ? L.T("مجانية") : null;
            // Any other type, including an empty one, reads as not activated.
            if (label == null) return L.T("لم تُفعَّل بعد");
            // The expiry is formatted as yyyy-MM-dd whatever the culture.
            return exp.HasValue ? label + " · " + L.F("حتى {0}", exp.Value.ToString("yyyy-MM-dd")) : label;
        }

        private void ConfirmSignOut()
        {
            // The default button is No, so only an explicit Yes signs out.
            if (MessageBox.Show(FindForm(), L.T("هل تريد تسجيل الخروج من حسابك على هذا الجهاز؟"), "TelmeTor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, L.MsgOptions)
                == DialogResult.Yes)
                AccountService.SignOut();
        }

        // ---------- ألوان تتبع السمة (لا تتجمّد على فاتحة/داكنة) ----------

        private static Theme T { get { return ThemeManager.Current; } }
        /// <summary>
        /// Colours are read from the current theme on every use, so a theme switch shows on the
        /// next paint without a rebuild.
        /// </summary>
        private static Color Fore { get { return T.DialogFore; } }
        private static Color Muted { get { return SettingsPalette.Muted(T); } }
        private static Color Accent { get { return SettingsPalette.Accent(T); } }
        private static Color Back { get { return SettingsPalette.CardBack(T); } }
        private static Color Border { get { return ThemeManager.MixColors(SettingsPalette.CardBorder(T), T.DialogFore, 0.12f); } }
        /// <summary>
        /// Two fixed colours, chosen by whether the theme is dark.
        /// </summary>
        private static Color ErrorColor { get { return T.IsDark ? Color.FromArgb(248, 113, 113) : Color.FromArgb(185, 28, 28); } }

        // ---------- الرسم ----------

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The whole background is cleared even for partial repaints; items outside the clip
            // are then skipped.
            g.Clear(Back);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Text and link drawing get right-to-left reading order and right alignment in RTL
            // mode.
            TextFormatFlags align = Rtl ? TextFormatFlags.RightToLeft | TextFormatFlags.Right : TextFormatFlags.Default;

            foreach (Item it in _items)
            {
                // Spinner ticks and hover changes invalidate small rectangles, so most items are
                // skipped on those repaints.
                if (!it.R.IntersectsWith(e.ClipRectangle)) continue;
                switch (it.K)
                {
                    case Kind.Text:
                        TextRenderer.DrawText(g, it.Text, it.Font, it.R, it.Color ?? Fore,
                            TextFormatFlags.NoPrefix | align | (it.Wrap
                                ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis));
                        break;

                    case Kind.Divider:
                        using (var p = new SolidBrush(SettingsPalette.CardBorder(T))) g.FillRectangle(p, it.R);
                        break;

                    case Kind.Spinner:
                        // The stroke is at least 2 px. The faint full circle is drawn first, then
                        // a 100 degree arc starting at _angle.
                        using (var pen = new Pen(Accent, Math.Max(2f, S(3))))
                        {
                            pen.StartCap = pen.EndCap = LineCap.Round;
                            var arc = Rectangle.Inflate(it.R, -S(3), -S(3));
                            using (var track = new Pen(ThemeManager.MixColors(Back, Fore, 0.12f), pen.Width)) g.DrawEllipse(track, arc);
                            g.DrawArc(pen, arc, _angle, 100f);
                        }
                        break;

                    case Kind.Avatar:
                        DrawAvatar(g, it);
                        break;

                    case Kind.Icon:
                        DrawProviderIcon(g, it.R, it.Icon);
                        break;

                    case Kind.Button:
                        DrawButton(g, it, it == _hover, align);
                        break;
                }
            }
        }

        private void DrawButton(Graphics g, Item it, bool hover, TextFormatFlags align)
        {
            if (it.Style == Style.Link)
            {
                TextRenderer.DrawText(g, it.Text, hover ? _linkHover : _link, it.R, Accent,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | align);
                return;
            }

            // A half-pixel inset with one pixel less width and height keeps the 1 px outline on
            // pixel centres inside R.
            using (GraphicsPath path = SettingsPalette.Rounded(
                new RectangleF(it.R.X + .5f, it.R.Y + .5f, it.R.Width - 1, it.R.Height - 1), S(6)))
            {
                Color fill, fore;
                if (it.Style == Style.Primary)
                {
                    // Hover blends the fill toward white for Primary, or toward the foreground for
                    // the other styles.
                    fill = hover ? ThemeManager.MixColors(Accent, Color.White, 0.12f) : Accent;
                    fore = Color.White;
                }
                else
                {
                    fill = hover ? ThemeManager.MixColors(Back, Fore, 0.07f) : Back;
                    fore = Fore;
                }
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                // Primary buttons have no outline.
                if (it.Style != Style.Primary)
                    using (var pen = new Pen(Border)) g.DrawPath(pen, path);

                if (it.Style == Style.Provider)
                {
                    int icon = S(20);
                    int pad = S(14);
                    // The icon sits 14 design px in from the leading edge, centred vertically.
                    int iconX = Rtl ? it.R.Right - pad - icon : it.R.X + pad;
                    DrawProviderIcon(g, new Rectangle(iconX, it.R.Y + (it.R.Height - icon) / 2, icon, icon), it.Icon);
                    int textW = pad + icon + S(12);
                    // The text area excludes the icon zone and an 8 px trailing margin. For a 340
                    // px button, textW = 14 + 20 + 12 = 46, leaving a 286 px text area.
                    Rectangle tr = Rtl ? new Rectangle(it.R.X + S(8), it.R.Y, it.R.Width - textW - S(8), it.R.Height)
                                       : new Rectangle(it.R.X + textW, it.R.Y, it.R.Width - textW - S(8), it.R.Height);
                    TextRenderer.DrawText(g, it.Text, _btn, tr, fore,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                        TextFormatFlags.EndEllipsis | align);
                }
                else
                {
                    // Primary and Secondary text is centred in the whole button.
                    TextRenderer.DrawText(g, it.Text, _btn, it.R, fore,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                        TextFormatFlags.HorizontalCenter | (Rtl ? TextFormatFlags.RightToLeft : 0));
                }
            }
        }

        /// <summary>صورة الحساب إن وُجدت، وإلا الحرف الأول داخل دائرة.</summary>
        private void DrawAvatar(Graphics g, Item it)
        {
            Rectangle r = it.R;
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(r);
                if (_avatar != null)
                {
                    // State is saved and restored so the circular clip and interpolation mode do
                    // not affect later items.
                    GraphicsState st = g.Save();
                    g.SetClip(path);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    int side = Math.Min(_avatar.Width, _avatar.Height);
                    // Crops a centred square. A 200 by 120 image gives side 120, and the crop
                    // starts at x 40, y 0.
                    var src = new Rectangle((_avatar.Width - side) / 2, (_avatar.Height - side) / 2, side, side);
                    g.DrawImage(_avatar, r, src, GraphicsUnit.Pixel);
                    g.Restore(st);
                    using (var pen = new Pen(SettingsPalette.CardBorder(T))) g.DrawEllipse(pen, r);
                }
                else
                {
                    using (var b = new SolidBrush(Accent)) g.FillPath(b, path);
                    // Letter size is 42% of the circle height in pixels, so a 56 px circle gives
                    // about 23.5 px.
                    using (var f = new Font("Segoe UI Semibold", r.Height * 0.42f, GraphicsUnit.Pixel))
                        TextRenderer.DrawText(g, it.Text, f, r, Color.White,
                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
        }

        /// <summary>شعارات الدخول مرسومة (بدون صور خارجية): Google/Facebook/GitHub والبريد.</summary>
        private void DrawProviderIcon(Graphics g, Rectangle r, string provider)
        {
            switch ((provider ?? "").ToLowerInvariant())
            {
                case "google":
                {
                    // حلقة بأربعة ألوان (بلا الجزء الأيمن العلوي) وشطب أفقي.
                    float t = r.Width * 0.2f;
                    var circle = new RectangleF(r.X + t / 2, r.Y + t / 2, r.Width - t, r.Height - t);
                    using (var red = new Pen(Color.FromArgb(234, 67, 53), t))
                    using (var yellow = new Pen(Color.FromArgb(251, 188, 5), t))
                    using (var green = new Pen(Color.FromArgb(52, 168, 83), t))
                    using (var blue = new Pen(Color.FromArgb(66, 133, 244), t))
                    using (var white = new SolidBrush(Color.FromArgb(66, 133, 244)))
                    {
                        g.DrawArc(red, circle, 200, 112);   // أعلى
                        g.DrawArc(yellow, circle, 140, 62);  // يسار
                        g.DrawArc(green, circle, 40, 102);  // أسفل
                        g.DrawArc(blue, circle, 0, 42);    // أسفل يمين
                        // The bar runs from the centre almost to the right edge, t high and
                        // centred vertically.
                        float x0 = r.X + r.Width / 2f, y0 = r.Y + r.Height / 2f;
                        g.FillRectangle(white, x0, y0 - t / 2, r.Right - x0 - t * .1f, t);
                    }
                    break;
                }
                case "facebook":
                {
                    using (var b = new SolidBrush(Color.FromArgb(24, 119, 242))) g.FillEllipse(b, r);
                    using (var f = new Font("Segoe UI", r.Height * 0.78f, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        // The letter box is shifted right and down by fractions of the icon size.
                        var lr = new Rectangle(r.X + r.Width / 12, r.Y + r.Height / 7, r.Width, r.Height);
                        TextRenderer.DrawText(g, "f", f, lr, Color.White,
                            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    break;
                }
                case "github":
                {
                    // قطة تُرسم بمسارات ثابتة بدل الاعتماد على خطّ قد لا يوجد.
                    Color dark = T.IsDark ? Color.FromArgb(240, 246, 252) : Color.FromArgb(36, 41, 47);
                    Color bg = Back;
                    using (var b = new SolidBrush(dark)) g.FillEllipse(b, r);
                    using (var face = new SolidBrush(bg))
                    {
                        // Every shape is placed by fractions of the icon size. The head's vertical
                        // offset uses W, which matches H for the square icons laid out here.
                        float W = r.Width, H = r.Height, x = r.X, y = r.Y;
                        g.FillEllipse(face, x + W * .24f, y + W * .27f, W * .52f, H * .42f);           // الرأس
                        g.FillPolygon(face, new[] { new PointF(x + W * .27f, y + H * .40f), new PointF(x + W * .30f, y + H * .20f), new PointF(x + W * .42f, y + H * .30f) }); // أذن يسار
                        g.FillPolygon(face, new[] { new PointF(x + W * .73f, y + H * .40f), new PointF(x + W * .70f, y + H * .20f), new PointF(x + W * .58f, y + H * .30f) }); // أذن يمين
                        g.FillRectangle(face, x + W * .40f, y + H * .62f, W * .20f, H * .30f);          // عنق
                    }
                    break;
                }
                default: // بريد: مظروف خطوط
                {
                    // The stroke is at least 1.4 px.
                    using (var pen = new Pen(Muted, Math.Max(1.4f, r.Width / 12f)))
                    {
                        pen.LineJoin = LineJoin.Round;
                        var body = new RectangleF(r.X + r.Width * 0.06f, r.Y + r.Height * 0.2f,
                                                  r.Width * 0.88f, r.Height * 0.6f);
                        g.DrawRectangle(pen, body.X, body.Y, body.Width, body.Height);
                        // The flap runs from both top corners to a point 55% down the body.
                        g.DrawLines(pen, new[]
                        {
                            new PointF(body.Left, body.Top),
                            new PointF(body.Left + body.Width / 2f, body.Top + body.Height * 0.55f),
                            new PointF(body.Right, body.Top)
                        });
                    }
                    break;
                }
            }
        }

        // ---------- التفاعل ----------

        private Item HitTest(Point p)
        {
            // Only items with a Click action can be hit, and the search runs from the end of the
            // list.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (_items[i].Click != null && _items[i].R.Contains(p)) return _items[i];
            }
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Item h = HitTest(e.Location);
            // An unchanged hover target causes no repaint.
            if (h == _hover) return;
            // Inflated by 1 px so the anti-aliased outline is repainted too.
            if (_hover != null) Invalidate(Rectangle.Inflate(_hover.R, 1, 1));
            _hover = h;
            if (_hover != null) Invalidate(Rectangle.Inflate(_hover.R, 1, 1));
            Cursor = h != null ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover != null) { Invalidate(Rectangle.Inflate(_hover.R, 1, 1)); _hover = null; }
            Cursor = Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // There is no press tracking: releasing the left button over an item runs its action,
            // wherever the press began.
            if (e.Button != MouseButtons.Left) return;
            Item h = HitTest(e.Location);
            if (h == null) return;
            // h is held locally, so an action that rebuilds the list still finishes. Exceptions
            // are logged instead of escaping the mouse handler.
            try { h.Click(); }
            catch (Exception ex) { AppLog.Error("AccountPanel.Click", ex); }
        }
    }
}
