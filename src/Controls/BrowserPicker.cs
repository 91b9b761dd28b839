/*
 * Shows a dropdown listing the browser choices from AccountService, with the preferred browser
 * first, hosted in a ToolStripDropDown placed next to an anchor rectangle. PickerList draws the
 * rows itself and handles mouse, wheel and keyboard input. It raises Picked for a row and
 * CancelRequested on Escape. Show closes the dropdown on either event before running the caller's
 * callback, and disposes the dropdown after it has closed. Images are loaded on first paint and
 * cached per list instance until the list is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelmeTor.Services;

namespace TelmeTor.Controls {
    // The browser/profile dropdown, with rounded DWM corners where supported.
    public static class BrowserPicker {
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        private static int S(int v) { return DpiHelper.S(v); }

        public static void Show(Control owner, Rectangle anchor, string title, Action<AccountService.BrowserChoice> picked) {
            var all = AccountService.Browsers(true);
            string lastId = AccountService.PreferredBrowserId;
            // Rows whose Id equals the preferred id go first, and the rest follow in their
            // original order.
            var rows = all.Where(b => b.Id == lastId).Concat(all.Where(b => b.Id != lastId)).ToList();

            bool rtl = L.Rtl;
            var list = new PickerList(title, rows, lastId, rtl);
            // The list is at least S(320) wide and grows to the anchor's width when the anchor is
            // wider.
            list.Width = Math.Max(S(320), anchor.Width);
            list.FitHeight();

            // AutoSize is off and the size is copied from the list, so the host keeps the list at
            // the size FitHeight chose.
            var host = new ToolStripControlHost(list) { Margin = Padding.Empty, Padding = Padding.Empty,
                AutoSize = false, Size = list.Size };
            // The dropdown itself is never mirrored; PickerList does its own right-to-left layout
            // from the rtl flag. PlainRenderer removes the border and paints the list's colour
            // behind it.
            var dd = new ToolStripDropDown { Padding = Padding.Empty, AutoSize = true, DropShadowEnabled = true,
                RightToLeft = RightToLeft.No, Renderer = new PlainRenderer(list.BackColor) };
            dd.Items.Add(host);

            // The dropdown closes before the callback runs. An exception from the callback is
            // logged rather than thrown back into the list's mouse or key handler.
            list.Picked += b => { dd.Close(ToolStripDropDownCloseReason.ItemClicked); try { picked(b); } catch (Exception ex) { AppLog.Error("BrowserPicker.Picked", ex); } };
            list.CancelRequested += () => dd.Close(ToolStripDropDownCloseReason.Keyboard);
            // The window attribute is set once the handle exists; a failure is ignored so the list
            // still opens. Focus goes to the list so the arrow keys, Enter and Escape reach it.
            dd.Opened += (s, e) => { try { int pref = 2; DwmSetWindowAttribute(dd.Handle, 33, ref pref, 4); } catch { } list.Focus(); };
            // Dispose is posted through the owner so the dropdown is not disposed inside its own
            // Closed event. If BeginInvoke throws, the exception is swallowed and the dropdown is
            // not disposed.
            dd.Closed += (s, e) => { try { owner.BeginInvoke((Action)dd.Dispose); } catch { } };

            // In right-to-left layout the list's right edge lines up with the anchor's right edge.
            int x = rtl ? anchor.Right - list.Width : anchor.Left;
            Point pt = owner.PointToScreen(new Point(x, anchor.Bottom + S(4)));
            Rectangle wa = Screen.FromPoint(pt).WorkingArea;
            // If the list would run past the bottom of the working area, it is placed above the
            // anchor instead.
            if (pt.Y + list.Height > wa.Bottom) pt = owner.PointToScreen(new Point(x, anchor.Top - S(4) - list.Height));
            // Clamps the left edge so the whole width stays inside the working area, which wins
            // over the anchor alignment.
            pt.X = Math.Max(wa.Left, Math.Min(pt.X, wa.Right - list.Width));
            dd.Show(pt);
        }

        private class PlainRenderer : ToolStripProfessionalRenderer {
            readonly Color _back;
            public PlainRenderer(Color back) { _back = back; }
            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }
            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) { using (var b = new SolidBrush(_back)) e.Graphics.FillRectangle(b, e.AffectedBounds); }
        }

        // ---------- the list ----------
        private class PickerList : Control {
            public event Action<AccountService.BrowserChoice> Picked;
            public event Action CancelRequested;

            private readonly string _title;
            private readonly List<AccountService.BrowserChoice> _rows;
            private readonly string _lastId;
            private readonly bool _rtl;
            /// <summary>
            /// Image cache keyed by "icon:" or "avatar:" plus the file path. A null value records a
            /// failed load, so that file is not retried on every paint.
            /// </summary>
            private readonly Dictionary<string, Image> _images = new Dictionary<string, Image>();
            /// <summary>
            /// Index of the highlighted row, shared by mouse hover and keyboard selection. It is -1
            /// only when there are no rows.
            /// </summary>
            private int _hover = -1;
            /// <summary>
            /// Pixel offset by which the rows are scrolled up, kept between 0 and MaxScroll.
            /// </summary>
            private int _scroll;
            private readonly Font _bold = new Font("Segoe UI Semibold", 10f);
            private readonly Font _small = new Font("Segoe UI", 8.75f);
            private readonly Font _pill = new Font("Segoe UI Semibold", 8f);
            private readonly Font _initial = new Font("Segoe UI Semibold", 12f);

            private int HeaderH { get { return S(36); } }
            private int RowH { get { return S(54); } }

            public PickerList(string title, List<AccountService.BrowserChoice> rows, string lastId, bool rtl) {
                _title = title; _rows = rows; _lastId = lastId; _rtl = rtl;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Back;
                if (_rows.Count > 0) _hover = 0;
            }

            /// <summary>
            /// Height is capped at S(430); a taller list scrolls by wheel or keyboard.
            /// </summary>
            public void FitHeight() { int want = HeaderH + _rows.Count * RowH + S(8); Height = Math.Min(want, S(430)); }
            private int ContentHeight { get { return HeaderH + _rows.Count * RowH + S(8); } }
            private int MaxScroll { get { return Math.Max(0, ContentHeight - Height); } }

            private static Theme T { get { return ThemeManager.Current; } }
            /// <summary>
            /// Light themes use white. Dark themes mix the dialog background with white using a
            /// factor of 0.07.
            /// </summary>
            private static Color Back { get { return !T.IsDark ? Color.White : ThemeManager.MixColors(T.DialogBack, Color.White, 0.07f); } }
            private static Color Fore { get { return T.DialogFore; } }
            private static Color Muted { get { return SettingsPalette.Muted(T); } }

            // x → actual x, given mirroring.
            private int X(int x, int w) { return _rtl ? Width - x - w : x; }

            /// <summary>
            /// Rows stack below the header, shifted up by _scroll and inset by S(6) on each side,
            /// with a gap of S(2) below each. Row 2 with no scroll starts at S(36) + 2 × S(54).
            /// </summary>
            private Rectangle RowRect(int i) { int y = HeaderH + i * RowH - _scroll; return new Rectangle(S(6), y, Width - S(12), RowH - S(2)); }

            private int HitRow(Point p) {
                // Points above HeaderH are ignored, so rows scrolled under the header cannot be
                // hit.
                for (int i = 0; i < _rows.Count; i++) { if (RowRect(i).Contains(p) && p.Y >= HeaderH) return i; }
                return -1;
            }

            protected override void Dispose(bool disposing) { if (disposing) { foreach (var i in _images.Values) if (i != null) i.Dispose(); _bold.Dispose(); _small.Dispose(); _pill.Dispose(); _initial.Dispose(); } base.Dispose(disposing); }

            // Loads an image once and caches it, failures included.
            private Image GetImage(string key, Func<Image> load) { Image im; if (_images.TryGetValue(key, out im)) return im; try { im = load(); } catch { im = null; } _images[key] = im; return im; }
            private Image BrowserIcon(AccountService.BrowserChoice b) {
                string exe = b.IconExe ?? b.Exe;
                // A missing file returns null before the cache is checked, so that case is never
                // cached and is checked again on later paints.
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return null;
                // The icon is copied to a bitmap so the Icon itself can be disposed straight away.
                return GetImage("icon:" + exe, () => { using (var ic = Icon.ExtractAssociatedIcon(exe)) return ic.ToBitmap(); });
            }
            private Image Avatar(AccountService.BrowserChoice b) {
                if (string.IsNullOrEmpty(b.AvatarPath) || !File.Exists(b.AvatarPath)) return null;
                return GetImage("avatar:" + b.AvatarPath, () => {
                    // Decode via a buffer so the file is never locked.
                    using (var ms = new MemoryStream(File.ReadAllBytes(b.AvatarPath))) using (var img = Image.FromStream(ms)) return new Bitmap(img);
                });
            }

            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics; g.Clear(BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias; g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                TextFormatFlags rtlF = _rtl ? TextFormatFlags.RightToLeft | TextFormatFlags.Right : 0;

                // Header
                var hr = new Rectangle(S(16), 0, Width - S(32), HeaderH);
                TextRenderer.DrawText(g, _title, _small, hr, Muted, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | rtlF);

                // Clipping from just above the header's bottom edge stops rows that are scrolled
                // up from drawing over the title.
                g.SetClip(new Rectangle(0, HeaderH - S(2), Width, Height));
                for (int i = 0; i < _rows.Count; i++) {
                    // Skips rows that lie wholly outside the visible area.
                    Rectangle rr = RowRect(i); if (rr.Bottom < HeaderH || rr.Top > Height) continue;
                    var b = _rows[i];
                    if (i == _hover) using (var gp = SettingsPalette.Rounded(rr, S(8))) using (var hb = new SolidBrush(ThemeManager.MixColors(BackColor, T.IsDark ? Color.White : SettingsPalette.Accent(T), T.IsDark ? 0.08f : 0.07f))) g.FillPath(hb, gp);

                    int icon = S(36);
                    // The icon sits at the leading edge, which is the right edge in right-to-left
                    // layout.
                    int ix = rr.X + (_rtl ? rr.Width - S(10) - icon : S(10));
                    var ir = new Rectangle(ix, rr.Y + (rr.Height - icon) / 2, icon, icon);

                    // browser icon, with the profile avatar behind it badged at the corner
                    Image browserIcon = BrowserIcon(b);
                    // The avatar circle with a badge is drawn only when the choice has a Profile
                    // and its Id contains "|". All other choices show the bare browser icon or a
                    // glyph.
                    bool twoSeats = !string.IsNullOrEmpty(b.Profile) && b.Id.Contains("|");
                    if (twoSeats) {
                        Image avatar = Avatar(b);
                        using (var circle = new GraphicsPath()) {
                            circle.AddEllipse(ir);
                            if (avatar != null) {
                                var st = g.Save(); g.SetClip(circle, CombineMode.Intersect);
                                int s = Math.Min(avatar.Width, avatar.Height);
                                // Crops the centred square of the avatar. For a 200×100 image, s =
                                // 100 and the source is (50, 0, 100, 100).
                                g.DrawImage(avatar, ir, new Rectangle((avatar.Width - s) / 2, (avatar.Height - s) / 2, s, s), GraphicsUnit.Pixel);
                                g.Restore(st);
                            } else {
                                using (var ab = new SolidBrush(InitialColor(b.Title))) g.FillPath(ab, circle);
                                // A title that is empty or only whitespace shows "?".
                                string letter = string.IsNullOrWhiteSpace(b.Title) ? "?" : b.Title.Trim().Substring(0, 1).ToUpperInvariant();
                                TextRenderer.DrawText(g, letter, _initial, ir, Color.White, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                            }
                        }
                        // The browser badged onto the avatar, bottom-inline like the account picker.
                        if (browserIcon != null) {
                            int bs = S(18);
                            // The badge hangs S(3) past the bottom corner on the trailing side,
                            // which is the left side in right-to-left layout.
                            var br = new Rectangle(_rtl ? ir.Left - S(3) : ir.Right - bs + S(3), ir.Bottom - bs + S(3), bs, bs);
                            // A slightly larger disc in the background colour separates the badge
                            // from the avatar.
                            using (var ring = new SolidBrush(BackColor)) g.FillEllipse(ring, Rectangle.Inflate(br, S(2), S(2)));
                            g.DrawImage(browserIcon, br);
                        }
                    } else if (browserIcon != null) {
                        // the bare app icon, centered
                        int sz = S(30);
                        g.DrawImage(browserIcon, new Rectangle(ir.X + (icon - sz) / 2, ir.Y + (icon - sz) / 2, sz, sz));
                    } else {
                        // When no browser icon can be loaded, a glyph from a symbol font is drawn
                        // in the muted colour.
                        using (var f = new Font("Segoe MDL2 Assets", 18f)) TextRenderer.DrawText(g, "\uE774", f, ir, Muted, TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    }

                    // the "Last used" pill
                    int pillW = 0;
                    // The pill marks the preferred row and is left out when that row is the only
                    // one.
                    if (b.Id == _lastId && _rows.Count > 1) {
                        string label = L.T("آخر استعمال");
                        Size sz = TextRenderer.MeasureText(label, _pill, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix);
                        int pw = sz.Width + S(10), ph = S(20);
                        var pr = new Rectangle(_rtl ? rr.X + S(10) : rr.Right - S(10) - pw, rr.Y + (rr.Height - ph) / 2, pw, ph);
                        using (var gp = SettingsPalette.Rounded(pr, ph / 2f)) using (var pb = new SolidBrush(SettingsPalette.PillBack(T))) g.FillPath(pb, gp);
                        TextRenderer.DrawText(g, label, _pill, pr, SettingsPalette.PillFore(T), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        // Reserves the pill's width plus S(8) so the text ellipsizes before it
                        // reaches the pill.
                        pillW = pw + S(8);
                    }

                    // Text begins after the S(10) inset, the icon, and a S(12) gap.
                    int textStart = S(10) + icon + S(12);
                    int textW = rr.Width - textStart - S(10) - pillW;
                    bool two = !string.IsNullOrEmpty(b.Sub);
                    int boldH = TextRenderer.MeasureText("Ag", _bold).Height, smallH = TextRenderer.MeasureText("Ag", _small).Height;
                    // Centres either the title alone or the title plus subtitle in the row, using
                    // "Ag" to measure each line's height.
                    int top = rr.Y + (rr.Height - (two ? boldH + smallH : boldH)) / 2;
                    // In right-to-left layout the text box is mirrored within the row.
                    Rectangle r1 = new Rectangle(rr.X + (_rtl ? rr.Width - textStart - textW : textStart), top, textW, boldH);
                    // The title falls back to Name when Title is null.
                    TextRenderer.DrawText(g, b.Title ?? b.Name, _bold, r1, Fore, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | rtlF);
                    if (two) {
                        Rectangle r2 = new Rectangle(r1.X, top + boldH, textW, smallH);
                        TextRenderer.DrawText(g, b.Sub, _small, r2, Muted, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | rtlF);
                    }
                }
                g.ResetClip();
            }

            // A stable letter colour for a profile with no avatar.
            private static Color InitialColor(string s) {
                Color[] pal = { Color.FromArgb(0x25, 0x63, 0xEB), Color.FromArgb(0x16, 0xA3, 0x4A), Color.FromArgb(0xD9, 0x77, 0x06),
                    Color.FromArgb(0xDB, 0x27, 0x77), Color.FromArgb(0x7C, 0x3A, 0xED), Color.FromArgb(0x0E, 0x74, 0x90) };
                // Hashes with h * 31 + c, which wraps on overflow, then clears the sign bit and
                // takes the result modulo 6. "A" gives 65 % 6 = 5, the last colour. A null or
                // empty string gives 0, the first colour.
                int h = 0; string x = s ?? ""; foreach (char c in x) h = h * 31 + c; return pal[(h & 0x7FFFFFFF) % pal.Length];
            }

            /// <summary>
            /// Hover moves only onto a row and is never cleared by leaving the rows, so the
            /// keyboard selection stays visible.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int i = HitRow(e.Location); if (i != _hover && i >= 0) { _hover = i; Invalidate(); } Cursor = i >= 0 ? Cursors.Hand : Cursors.Default; }
            protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (e.Button != MouseButtons.Left) return; int i = HitRow(e.Location); if (i >= 0) Pick(i); }
            /// <summary>
            /// Each wheel event scrolls exactly one row in the direction of Delta's sign, however
            /// large Delta is, clamped to 0 through MaxScroll.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); int s = Math.Max(0, Math.Min(MaxScroll, _scroll - Math.Sign(e.Delta) * RowH)); if (s != _scroll) { _scroll = s; Invalidate(); } }
            /// <summary>
            /// Returning true for these keys makes them reach OnKeyDown instead of being used for
            /// dialog navigation.
            /// </summary>
            protected override bool IsInputKey(Keys keyData) { return keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Return || keyData == Keys.Escape ? true : base.IsInputKey(keyData); }
            protected override void OnKeyDown(KeyEventArgs e) {
                base.OnKeyDown(e);
                if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up) {
                    if (_rows.Count == 0) return;
                    // Wraps around in both directions: Down on the last row goes to 0, and Up adds
                    // Count − 1. With 3 rows, Up from 0 gives (0 + 2) % 3 = 2.
                    _hover = (_hover + (e.KeyCode == Keys.Down ? 1 : _rows.Count - 1)) % _rows.Count;
                    Rectangle rr = RowRect(_hover);
                    // Scrolls just enough to bring the new row fully below the header or above the
                    // bottom edge, with S(4) of extra room at the bottom.
                    if (rr.Bottom > Height) _scroll = Math.Min(MaxScroll, _scroll + (rr.Bottom - Height) + S(4));
                    if (rr.Top < HeaderH) _scroll = Math.Max(0, _scroll - (HeaderH - rr.Top));
                    Invalidate(); e.Handled = true;
                } else if (e.KeyCode == Keys.Return && _hover >= 0) { Pick(_hover); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape) { var c = CancelRequested; if (c != null) c(); e.Handled = true; }
            }
            /// <summary>
            /// Ignores an index outside the rows and does nothing when no handler is attached.
            /// </summary>
            private void Pick(int i) { var h = Picked; if (h != null && i >= 0 && i < _rows.Count) h(_rows[i]); }
        }
    }
}
