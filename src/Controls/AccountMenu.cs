/*
 * Shows the signed-in account as a card that drops down below an anchor rectangle, with three
 * commands: manage, settings and sign out. Show builds a custom-painted MenuPanel, wraps it in a
 * ToolStripControlHost inside a borderless ToolStripDropDown, and places it under the anchor. The
 * panel reports a chosen row through its Command event as an index (0, 1 or 2) and reports Escape
 * through CancelRequested. Show maps that index to the caller's callbacks after closing the
 * drop-down. The drop-down disposes itself after it closes, and the panel's Dispose releases the
 * avatar image and the fonts.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Controls
{
    /// <summary>القائمة التي تظهر عند الضغط على أفاتار الحساب.</summary>
    public static class AccountMenu
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        private static int S(int v) { return DpiHelper.S(v); }

        /// <summary>
        /// يعرض قائمة-بطاقة-حساب تحت الزر. <paramref name="manage"/> يفتح لوحة الحساب،
        /// <paramref name="signOut"/> يخرج من الحساب.
        /// </summary>
        public static void Show(Control owner, Rectangle anchor, Action manage, Action settings, Action signOut)
        {
            var acc = AccountService.Current;
            // With no signed-in account nothing is shown, so the callbacks are never invoked.
            if (acc == null) return;

            var panel = new MenuPanel(acc, AccountService.LoadAvatar(), L.Rtl);
            panel.Width = S(320);
            // Height must be fixed before the host copies panel.Size; at 100% scale it is 118 + 3
            // × 40 + 10 = 248.
            panel.FitHeight();

            var host = new ToolStripControlHost(panel)
            {
                Margin = Padding.Empty, Padding = Padding.Empty,
                AutoSize = false, Size = panel.Size,
            };

            var dd = new ToolStripDropDown
            {
                Padding = Padding.Empty,
                AutoSize = true,
                DropShadowEnabled = true,
                RightToLeft = RightToLeft.No,
                Renderer = new PlainRenderer(panel.BackColor),
            };
            dd.Items.Add(host);

            panel.Command += idx =>
            {
                // The drop-down closes before the callback runs, so a callback that opens a dialog
                // does not have the menu still open. Exceptions from the callback are logged
                // rather than thrown back into the panel's event handler.
                dd.Close(ToolStripDropDownCloseReason.ItemClicked);
                try
                {
                    if (idx == 0 && manage != null) manage();
                    else if (idx == 1 && settings != null) settings();
                    else if (idx == 2 && signOut != null) signOut();
                }
                catch (Exception ex) { AppLog.Error("AccountMenu.Command", ex); }
            };
            panel.CancelRequested += () => dd.Close(ToolStripDropDownCloseReason.Keyboard);
            dd.Opened += (s, e) =>
            {
                // زوايا مدوّرة للنافذة، وFocus يمكّن لوحة المفاتيح (سهمان/Enter/Esc).
                try { int pref = 2; DwmSetWindowAttribute(dd.Handle, 33, ref pref, 4); } catch { }
                panel.Focus();
            };
            dd.Closed += (s, e) =>
            {
                // Disposal is posted to the owner's message queue so the drop-down is not disposed
                // while its own Closed handler is still running.
                try { owner.BeginInvoke(new Action(dd.Dispose)); } catch { }
            };

            // Right edges are aligned with the anchor, two scaled pixels below it. Example: with a
            // 1920-wide working area and a width of 320, an X of 1700 is clamped to 1600, and a
            // negative X goes to wa.Left. Vertical position is not clamped.
            var p = owner.PointToScreen(new Point(anchor.Right - panel.Width, anchor.Bottom + S(2)));
            var wa = Screen.FromPoint(p).WorkingArea;
            p.X = Math.Max(wa.Left, Math.Min(p.X, wa.Right - panel.Width));
            dd.Show(p);
        }

        /// <summary>
        /// Draws no border and fills the background with the panel's colour, so the drop-down's
        /// edges blend into the card.
        /// </summary>
        private sealed class PlainRenderer : ToolStripProfessionalRenderer
        {
            private readonly Color _back;
            public PlainRenderer(Color back) { _back = back; }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                using (var b = new SolidBrush(_back)) e.Graphics.FillRectangle(b, e.AffectedBounds);
            }
        }

        private sealed class MenuPanel : Control
        {
            /// <summary>
            /// The argument is the row index, which matches the order of _cmds.
            /// </summary>
            public event Action<int> Command;
            public event Action CancelRequested;

            private readonly AccountInfo _a;
            private readonly Image _avatar;
            private readonly bool _rtl;
            private readonly string[] _cmds;
            private int HeadH { get { return S(118); } }
            private int ItemH { get { return S(40); } }
            /// <summary>
            /// Row under the mouse or chosen by the arrow keys, or -1 for none. It selects which
            /// row gets the highlight.
            /// </summary>
            private int _hover = -1;

            private readonly Font _name = new Font("Segoe UI Semibold", 11.5f);
            private readonly Font _body = new Font("Segoe UI", 9f);
            private readonly Font _item = new Font("Segoe UI", 10f);
            private readonly Font _initial = new Font("Segoe UI Semibold", 18f);

            public MenuPanel(AccountInfo a, Image avatar, bool rtl)
            {
                _a = a;
                _avatar = avatar;
                _rtl = rtl;
                // The order sets the meaning of each index: 0 manage, 1 settings, 2 sign out.
                // Index 2 is drawn in the Danger colour.
                _cmds = new[] { L.T("إدارة الحساب"), L.T("إعدادات الحساب"), L.T("تسجيل الخروج") };
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Back;
            }

            /// <summary>
            /// The final S(10) is bottom padding below the last row.
            /// </summary>
            public void FitHeight() { Height = HeadH + _cmds.Length * ItemH + S(10); }

            private static Theme T { get { return ThemeManager.Current; } }
            private static Color Back { get { return T.IsDark ? ThemeManager.MixColors(T.DialogBack, Color.White, 0.07f) : Color.White; } }
            private static Color Fore { get { return T.DialogFore; } }
            private static Color Muted { get { return SettingsPalette.Muted(T); } }
            private static Color Danger { get { return T.IsDark ? Color.FromArgb(248, 113, 113) : Color.FromArgb(185, 28, 28); } }

            /// <summary>
            /// Mirrors a left-based x for right-to-left. Example: Width 320, x 16, w 56 gives 248.
            /// </summary>
            private int X(int x, int w) { return _rtl ? Width - x - w : x; }

            private Rectangle ItemRect(int i)
            {
                // Each row is inset 8 on both sides and is 2 pixels shorter than ItemH, which
                // leaves a gap between highlights. At 100% scale row 1 starts at y = 158.
                return new Rectangle(S(8), HeadH + i * ItemH, Width - S(16), ItemH - S(2));
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The panel owns the image it was given and releases it here.
                    if (_avatar != null) _avatar.Dispose();
                    _name.Dispose(); _body.Dispose(); _item.Dispose(); _initial.Dispose();
                }
                base.Dispose(disposing);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                var rtl = _rtl ? (TextFormatFlags.RightToLeft | TextFormatFlags.Right) : 0;
                var ell = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | rtl;

                // الأفاتار.
                int av = S(56), pad = S(16);
                var avR = new Rectangle(X(pad, av), S(16), av, av);
                using (var gp = new GraphicsPath())
                {
                    gp.AddEllipse(avR);
                    if (_avatar != null)
                    {
                        var save = g.Save();
                        g.SetClip(gp, CombineMode.Intersect);
                        // The largest centred square is cropped so that non-square pictures fill
                        // the circle undistorted. Example: 200×100 gives the source rectangle (50,
                        // 0, 100, 100).
                        int dim = Math.Min(_avatar.Width, _avatar.Height);
                        g.DrawImage(_avatar, avR,
                            new Rectangle((_avatar.Width - dim) / 2, (_avatar.Height - dim) / 2, dim, dim),
                            GraphicsUnit.Pixel);
                        g.Restore(save);
                    }
                    else
                    {
                        using (var b = new SolidBrush(SettingsPalette.Accent(T))) g.FillPath(b, gp);
                        TextRenderer.DrawText(g, Initial(_a), _initial, avR, Color.White,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                    }
                }

                int tx = pad + av + S(12);
                int tw = Width - tx - pad;
                int y = S(18);
                // When Name is blank the email becomes the headline, and it becomes empty if Email
                // is also null.
                string display = !string.IsNullOrWhiteSpace(_a.Name) ? _a.Name : (_a.Email ?? "");
                int nh = TextRenderer.MeasureText("Ag", _name).Height;
                int sh = TextRenderer.MeasureText("Ag", _body).Height;
                TextRenderer.DrawText(g, display, _name, new Rectangle(X(tx, tw), y, tw, nh), Fore, ell);
                y += nh;
                // The email line appears only when both values exist; otherwise it is already the
                // headline or absent. y advances only when the line is drawn.
                if (!string.IsNullOrWhiteSpace(_a.Email) && !string.IsNullOrWhiteSpace(_a.Name))
                {
                    TextRenderer.DrawText(g, _a.Email, _body, new Rectangle(X(tx, tw), y, tw, sh), Muted, ell);
                    y += sh;
                }
                TextRenderer.DrawText(g, L.F("دخلت بحساب {0}", AccountPanel.ProviderName(_a.Provider)), _body,
                    new Rectangle(X(tx, tw), y, tw, sh), Muted, ell);

                // سطر الرخصة.
                string lic = AccountPanel.LicenseText(_a);
                var sz = TextRenderer.MeasureText(lic, _body, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix);
                // The pill fits the licence text plus 16 of padding but never exceeds the inner
                // width; longer text is ellipsised.
                int pillW = Math.Min(Width - pad * 2, sz.Width + S(16));
                int pillH = S(24);
                var pill = new Rectangle(X(pad, pillW), S(82), pillW, pillH);
                using (var gp = SettingsPalette.Rounded(new RectangleF(pill.X, pill.Y, pill.Width, pill.Height), pillH / 2f))
                using (var b = new SolidBrush(SettingsPalette.PillBack(T))) g.FillPath(b, gp);
                TextRenderer.DrawText(g, lic, _body, pill, SettingsPalette.PillFore(T),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                // فاصل.
                using (var b = new SolidBrush(SettingsPalette.CardBorder(T)))
                    g.FillRectangle(b, S(12), HeadH - S(6), Width - S(24), 1);

                // أوامر القائمة.
                for (int i = 0; i < _cmds.Length; i++)
                {
                    var r = ItemRect(i);
                    // The highlight mixes a small share of a tint into the background: the Danger
                    // colour for sign out, and White or the accent colour for the other rows.
                    if (i == _hover)
                    {
                        using (var gp = SettingsPalette.Rounded(new RectangleF(r.X, r.Y, r.Width, r.Height), S(8)))
                        using (var b = new SolidBrush(ThemeManager.MixColors(BackColor,
                            i == 2 ? Danger : (T.IsDark ? Color.White : SettingsPalette.Accent(T)), T.IsDark ? 0.08f : 0.07f)))
                            g.FillPath(b, gp);
                    }
                    // Text is inset 12 from the row edges on both sides.
                    var tr = new Rectangle(r.X + S(12), r.Y, r.Width - S(24), r.Height);
                    TextRenderer.DrawText(g, _cmds[i], _item, tr, i == 2 ? Danger : Fore,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | rtl | TextFormatFlags.VerticalCenter);
                }
            }

            private static string Initial(AccountInfo a)
            {
                string n = !string.IsNullOrWhiteSpace(a.Name) ? a.Name.Trim() : (a.Email ?? "").Trim();
                // Returns the first character of the trimmed name, or of the email when the name
                // is blank, upper-cased. It returns "?" when both are empty.
                return n.Length > 0 ? n.Substring(0, 1).ToUpperInvariant() : "?";
            }

            private int Hit(Point p)
            {
                // Returns the first row containing the point, or -1 for the header, padding and
                // gaps.
                for (int i = 0; i < _cmds.Length; i++) if (ItemRect(i).Contains(p)) return i;
                return -1;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                int h = Hit(e.Location);
                // Repaints only when the hovered row changes, not on every move.
                if (h != _hover) { _hover = h; Invalidate(); }
                Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                if (_hover != -1) { _hover = -1; Invalidate(); }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                // Only a left-button release inside a row fires Command.
                if (e.Button != MouseButtons.Left) return;
                int h = Hit(e.Location);
                if (h >= 0 && Command != null) Command(h);
            }

            protected override bool IsInputKey(Keys k)
            {
                // These keys are claimed as input so they reach OnKeyDown instead of being used
                // for dialog navigation.
                switch (k) { case Keys.Up: case Keys.Down: case Keys.Enter: case Keys.Escape: return true; }
                return base.IsInputKey(k);
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
                {
                    // With no row selected, both arrows go to row 0. Otherwise the index wraps: Up
                    // adds Length − 1, so with 3 rows Up from 0 gives 2, and Down from 2 gives 0.
                    _hover = ((_hover < 0 ? 0 : _hover + (e.KeyCode == Keys.Down ? 1 : _cmds.Length - 1)) % _cmds.Length);
                    Invalidate(); e.Handled = true;
                }
                else if (e.KeyCode == Keys.Enter && _hover >= 0)
                {
                    // Enter does nothing until a row has been highlighted. e.Handled is set even
                    // when nobody subscribes.
                    if (Command != null) Command(_hover); e.Handled = true;
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    // Escape only raises the event; Show turns it into a close with the Keyboard
                    // reason.
                    if (CancelRequested != null) CancelRequested(); e.Handled = true;
                }
            }
        }
    }
}
