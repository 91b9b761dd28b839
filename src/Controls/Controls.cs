using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelmeTor.Services;

namespace TelmeTor.Controls
{
    /// <summary>
    /// Sidebar navigation item: a glyph and label on one line, left-aligned,
    /// with a narrow accent bar along one edge when selected (Control Panel
    /// style). Action buttons (Refresh, Delete, Paste URL) use a plain Button.
    /// </summary>
    public class NavButton : Button
    {
        public bool Selected;
        public Color Back = Color.Transparent;
        public Color SelectedBack = Color.Gray;
        public Color HoverBack = Color.LightGray;
        public Color Fore = Color.Black;
        public Color AccentColor = Color.Blue;

        private readonly Panel _bar = new Panel { Dock = DockStyle.Left, Width = 3, Visible = false };
        private readonly Label _glyph = new Label
        {
            Dock = DockStyle.Left, Width = 44, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false
        };
        private readonly Label _text = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true, UseMnemonic = false
        };
        private bool _hover;
        private Font _bold, _regular;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        public NavButton(string text, string glyph)
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            // The labels draw the caption, so the Button's own text stays empty. AccessibleName
            // still exposes the caption to screen readers.
            Text = "";
            AccessibleName = text;
            _text.Text = text;

            // Where the icon font is missing it falls back to a different
            // face — require the exact family instead of accepting the fallback.
            Font icons = null;
            try
            {
                Font f = new Font("Segoe MDL2 Assets", 12);
                if (f.Name == "Segoe MDL2 Assets") icons = f; else f.Dispose();
            }
            catch { }
            if (icons != null)
            {
                _glyph.Font = icons;
                _glyph.Text = glyph;
            }
            else _glyph.Width = 12; // no icon column without the icon font

            // WinForms docks in reverse z-order, so the last one added (_bar) takes the outer
            // edge, _glyph docks just inside it and the Fill label gets the rest. Reordering these
            // adds moves the strips.
            Controls.Add(_text);
            Controls.Add(_glyph);
            Controls.Add(_bar);
            foreach (Control c in new Control[] { _text, _glyph, _bar })
            {
                // The child labels cover the button and swallow clicks, so each one re-raises
                // Click on the button after taking focus.
                c.Click += (s, e) => { Focus(); PerformClick(); };
                c.MouseEnter += (s, e) => SetHover(true);
                c.MouseLeave += (s, e) =>
                {
                    // Child events can fire in either order; only drop hover
                    // when the mouse has really left this button's client
                    // area.
                    Point p = PointToClient(Cursor.Position);
                    SetHover(p.X >= 0 && ClientRectangle.Contains(p));
                };
                c.Cursor = Cursors.Hand;
            }
        }

        /// <summary>Hover belongs to one button at a time: entering a sibling
        /// clears it on the others even when no leave event reaches them.</summary>
        private void SetHover(bool hover)
        {
            _hover = hover;
            if (hover && Parent != null)
                foreach (Control c in Parent.Controls)
                    if (c is NavButton b && !ReferenceEquals(b, this) && b._hover)
                    {
                        b._hover = false;
                        b.ApplyColors();
                    }
            ApplyColors();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // WS_EX_LAYOUTRTL mirrors the native layout, not dock styles:
            // when the window is already mirrored the strips stay on the Left
            // edge, so key off the actual window mirroring bit as well as
            // WinForms' RightToLeft setting.
            bool nativeMirrored = false;
            try { nativeMirrored = (GetWindowLong(Handle, -20) & 0x400000) != 0; } catch { }
            // GWL_EXSTYLE (-20) read through the WS_EX_LAYOUTRTL bit. Docking Right is only needed
            // when WinForms reports RTL but the window is not mirrored natively. In a mirrored
            // window, Left already lands on the reading-start side.
            DockStyle edge = (RightToLeft == RightToLeft.Yes && !nativeMirrored)
                ? DockStyle.Right : DockStyle.Left;
            _glyph.Dock = edge;
            _bar.Dock = edge;
        }

        protected override void OnMouseEnter(EventArgs e) { SetHover(true); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e)
        {
            // A leave event also fires when the mouse moves onto a child label, so hover is kept
            // while the cursor is still inside.
            SetHover(ClientRectangle.Contains(PointToClient(Cursor.Position)));
            base.OnMouseLeave(e);
        }

        public void SetSelected(bool selected)
        {
            Selected = selected;
            ApplyColors();
        }

        public void ApplyColors()
        {
            // Selection wins over hover.
            Color bg = Selected ? SelectedBack : (_hover ? HoverBack : Back);
            BackColor = bg;
            // Matching the flat-style hover and press colours to bg stops the built-in tint from
            // overriding the hover and selection state chosen here.
            FlatAppearance.MouseOverBackColor = bg;
            FlatAppearance.MouseDownBackColor = bg;
            _text.BackColor = bg;
            _glyph.BackColor = bg;
            _text.ForeColor = Fore;
            _glyph.ForeColor = Selected ? AccentColor : Fore;
            // Bold and regular copies are rebuilt only when the font size changes.
            if (_bold == null || _bold.Size != Font.Size)
            {
                _bold = new Font(Font, FontStyle.Bold);
                _regular = new Font(Font, FontStyle.Regular);
            }
            _text.Font = Selected ? _bold : _regular;
            _bar.BackColor = AccentColor;
            _bar.Visible = Selected;
        }
    }

    /// <summary>Column header bar painted with the same row layout as the
    /// table rows, so the header and the rows always share one pixel-level
    /// layout.</summary>
    public class TableHeader : Control
    {
        public string[] Titles = new string[0];
        public float[] Widths = new float[0];

        public TableHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var th = ThemeManager.Current;
            // Slight tint of the input background so the header band stands
            // apart from the rows in both light and dark themes.
            Color band = th.IsDark
                ? ThemeManager.MixColors(th.InputBack, Color.White, 0.06f)
                : ThemeManager.MixColors(th.InputBack, Color.Black, 0.04f);
            DrawRow(e.Graphics, ClientRectangle, Titles, Widths, Font, band,
                SettingsPalette.Muted(th), SettingsPalette.Muted(th), SettingsPalette.CardBorder(th));
        }

        /// <summary>Header and custom-drawn rows share this so they always
        /// register pixel for pixel. Follows the application's RTL setting.</summary>
        public static void DrawRow(Graphics g, Rectangle r, string[] cells, float[] widths,
            Font font, Color back, Color fore, Color muted, Color line)
        {
            DrawRow(g, r, cells, widths, font, back, fore, muted, line, (Func<int, IList<KeyValuePair<Image, string>>>)null);
        }

        /// <summary>Same layout with an optional per-cell chip source: a
        /// non-null return is drawn as an [image | text …] sequence that
        /// shortens to a "…" chip instead of cutting text mid-word.</summary>
        public static void DrawRow(Graphics g, Rectangle r, string[] cells, float[] widths,
            Font font, Color back, Color fore, Color muted, Color line,
            Func<int, IList<KeyValuePair<Image, string>>> chips)
        {
            using (var b = new SolidBrush(back)) g.FillRectangle(b, r);
            using (var p = new Pen(line)) g.DrawLine(p, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
            // With no cells, only the band and its bottom line are drawn.
            if (cells == null) return;

            bool rtl = L.Rtl;
            int pad = DpiHelper.S(8);
            float acc = 0;
            using (var fmt = new StringFormat(StringFormatFlags.NoWrap))
            {
                fmt.Trimming = StringTrimming.EllipsisCharacter;
                fmt.LineAlignment = StringAlignment.Center;
                fmt.Alignment = StringAlignment.Near; // direction supplies RTL
                if (rtl) fmt.FormatFlags |= StringFormatFlags.DirectionRightToLeft;

                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // Extra cells or extra widths beyond the shorter array are ignored. A null cell
                // draws as empty text.
                for (int i = 0; i < cells.Length && i < widths.Length; i++)
                {
                    // Widths are fractions of the row width. On 600 px, {0.5, 0.25, 0.25} gives
                    // 300, 150 and 150. In RTL the first cell starts at r.Right - 300.
                    float w = r.Width * widths[i];
                    float x = rtl ? r.Right - acc - w : r.Left + acc;
                    RectangleF cell = new RectangleF(x + pad, r.Top, Math.Max(1, w - 2 * pad), r.Height);
                    var list = chips != null ? chips(i) : null;
                    if (list != null && list.Count > 0)
                        DrawChips(g, cell, list, font, i == 0 ? fore : muted, rtl, fmt);
                    else
                        using (var tb = new SolidBrush(i == 0 ? fore : muted))
                            g.DrawString(cells[i] ?? "", font, tb, cell, fmt);
                    acc += w;
                }
            }
        }

        /// <summary>Chips truncate as a group: a chip that can no longer fit
        /// whole is replaced by a single "…". Chips that were left out are
        /// left out, not half-drawn.</summary>
        private static void DrawChips(Graphics g, RectangleF cell,
            IList<KeyValuePair<Image, string>> list, Font font, Color color, bool rtl, StringFormat sf)
        {
            // The icon is the cell height less S(10), capped at S(20). At unit scale a 30 px cell
            // gives 20 and a 24 px cell gives 14.
            float icon = Math.Min(cell.Height - DpiHelper.S(10), DpiHelper.S(20));
            float iconGap = DpiHelper.S(4);
            float chipGap = DpiHelper.S(12);
            float acc = 0;
            // Save/Restore keeps the clip and interpolation mode from leaking into later cells and
            // rows.
            var save = g.Save();
            g.SetClip(cell);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            using (var tb = new SolidBrush(color))
            using (var meas = new StringFormat(StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces))
            {
                for (int i = 0; i < list.Count; i++)
                {
                    string t = list[i].Value ?? "";
                    float w = g.MeasureString(t, font, int.MaxValue, meas).Width;
                    float need = (list[i].Key != null ? icon + iconGap : 0) + w;
                    // The first chip is always drawn even when it alone is too wide; the clip set
                    // above cuts it off at the cell edge. Only later chips can collapse into the
                    // "…".
                    if (acc + need > cell.Width && i > 0)
                    {
                        float ew = g.MeasureString("…", font).Width;
                        float ex = rtl ? cell.Right - acc - ew : cell.Left + acc;
                        // The "…" is drawn only if it fits, with one pixel of slack. Otherwise the
                        // row just ends after the last whole chip.
                        if (acc + ew <= cell.Width + 1)
                            g.DrawString("…", font, tb, new RectangleF(ex, cell.Top, ew + 2, cell.Height), sf);
                        break;
                    }
                    float y = cell.Top + (cell.Height - icon) / 2;
                    if (list[i].Key != null)
                    {
                        float ix = rtl ? cell.Right - acc - icon : cell.Left + acc;
                        g.DrawImage(list[i].Key, ix, y, icon, icon);
                        acc += icon + iconGap;
                    }
                    // The text box is capped at the space left, so the format's ellipsis trimming
                    // shortens a chip that overflows. The extra 2 px keeps measurement rounding
                    // from trimming text that does fit.
                    float tw = Math.Min(w + 2, Math.Max(1, cell.Width - acc));
                    float tx = rtl ? cell.Right - acc - tw : cell.Left + acc;
                    g.DrawString(t, font, tb, new RectangleF(tx, cell.Top, tw, cell.Height), sf);
                    // This advances by the measured width, not the capped tw, so later chips see
                    // the overflow and stop.
                    acc += w + chipGap;
                }
            }
            g.Restore(save);
        }
    }

    /// <summary>Fullscreen account screen shown before anything else until the
    /// user signs in — or taps the small "skip" link, when allowed. The card
    /// hosts an AccountPanel in gate mode.</summary>
    public class SignInPanel : Panel
    {
        public event EventHandler SkipRequested;
        /// <summary>Fired when a sign-in completes while this panel is
        /// visible, so the host can reveal the app immediately.</summary>
        public event EventHandler SignedIn;

        private readonly bool _allowSkip;
        private readonly CardPanel _card = new CardPanel();
        private readonly BrandMark _brand = new BrandMark { AutoWidth = false, CenterContent = true };
        private readonly AccountPanel _account = new AccountPanel { GateMode = true };
        private readonly Label _skip = new Label
        {
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            UseMnemonic = false, Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 9.75f)
        };
        private readonly Label _notice = new Label
        {
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            UseMnemonic = false, Visible = false,
            Font = new Font("Segoe UI", 9.75f, FontStyle.Bold)
        };

        public SignInPanel(bool allowSkip)
        {
            _allowSkip = allowSkip;
            Dock = DockStyle.Fill;
            RightToLeft = L.RightToLeft;
            _skip.Text = L.T("تخطي الآن");
            _skip.Visible = allowSkip;
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot cause a null invoke.
            _skip.Click += (s, e) => { var h = SkipRequested; if (h != null) h(this, EventArgs.Empty); };
            _skip.MouseEnter += (s, e) => { Font old = _skip.Font; _skip.Font = new Font(old, FontStyle.Underline); old.Dispose(); };
            _skip.MouseLeave += (s, e) => { Font old = _skip.Font; _skip.Font = new Font(old, FontStyle.Regular); old.Dispose(); };
            _card.Controls.Add(_brand);
            _card.Controls.Add(_notice);
            _card.Controls.Add(_account);
            _card.Controls.Add(_skip);
            Controls.Add(_card);
            _account.Resize += (s, e) => LayoutCard();
            Resize += (s, e) => LayoutCard();
            // AccountService.Changed is static and holds this panel until Dispose removes the
            // handler.
            AccountService.Changed += OnAccountChanged;
            ApplyTheme(ThemeManager.Current);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) AccountService.Changed -= OnAccountChanged;
            base.Dispose(disposing);
        }

        /// <summary>Sign-in on this device: stop waiting and reveal the app.
        /// BeginInvoke: Changed may be raised off the WinForms thread.</summary>
        private void OnAccountChanged()
        {
            // BeginInvoke needs a window handle. The catch covers the handle being destroyed
            // between this check and the call.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke((Action)(() =>
                {
                    // The condition is re-checked on the UI thread, so SignedIn fires only while
                    // the panel is shown and the account is still signed in.
                    if (Visible && AccountService.IsSignedIn)
                    {
                        var h = SignedIn;
                        if (h != null) h(this, EventArgs.Empty);
                    }
                }));
            }
            catch { }
        }

        private static int S(int v) { return DpiHelper.S(v); }

        public void SetNotice(string text)
        {
            _notice.Text = text ?? "";
            // A null or empty notice hides the label, and the layout closes the gap.
            _notice.Visible = !string.IsNullOrEmpty(text);
            LayoutCard();
        }

        private void LayoutCard()
        {
            // The card is S(40) narrower than the client, kept between S(320) and S(460). At unit
            // scale a 1000 px client gives 460, with inner = 460 - 56 = 404. A 300 px client still
            // gets 320, so the card overhangs and x is clamped to 0 below.
            int cardW = Math.Min(Math.Max(S(320), ClientSize.Width - S(40)), S(460));
            int inner = cardW - 2 * S(28);
            _brand.SetBounds(S(28), S(28), inner, S(64));
            // Setting Width raises _account.Resize, which calls back into this method. The guard
            // makes the second pass a no-op.
            if (_account.Width != inner) _account.Width = inner;
            int y = _brand.Bottom + S(12);
            if (_notice.Visible)
            {
                // The notice height comes from word-wrapping at the inner width, plus S(12)
                // padding.
                var sz = TextRenderer.MeasureText(_notice.Text, _notice.Font, new Size(inner, int.MaxValue),
                    TextFormatFlags.WordBreak);
                _notice.SetBounds(S(28), y, inner, sz.Height + S(12));
                y = _notice.Bottom + S(8);
            }
            _account.Location = new Point(S(28), y);
            y = _account.Bottom + S(6);
            if (_allowSkip)
            {
                _skip.SetBounds(S(28), y, inner, S(30));
                y = _skip.Bottom;
            }
            // The bottom margin is S(28) minus the S(8) already counted.
            int cardH = y + S(28) - S(8);
            _card.Size = new Size(cardW, cardH);
            _card.Location = new Point(Math.Max(0, (ClientSize.Width - cardW) / 2),
                Math.Max(S(10), (ClientSize.Height - cardH) / 2));
            _card.Invalidate();
        }

        public void ApplyTheme(Theme t)
        {
            BackColor = t.ContentBack;
            Color card = SettingsPalette.CardBack(t);
            // The card control's own background is the page colour, so the corners outside the
            // rounded path blend in. CardBack fills only the path.
            _card.BackColor = t.ContentBack;
            _card.CardBack = card;
            _card.BorderColor = SettingsPalette.CardBorder(t);
            _brand.BackColor = card;
            _brand.ApplyTheme(t);
            _skip.BackColor = card;
            _skip.ForeColor = SettingsPalette.Muted(t);
            _notice.BackColor = card;
            _notice.ForeColor = t.IsDark ? Color.FromArgb(251, 191, 36) : Color.FromArgb(180, 83, 9);
            _account.Invalidate();
            Invalidate(true);
        }

        private class CardPanel : Panel
        {
            public Color CardBack = Color.White;
            public Color BorderColor = Color.LightGray;

            public CardPanel()
            {
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var path = SettingsPalette.Rounded(
                    new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), DpiHelper.S(14)))
                {
                    using (var fill = new SolidBrush(CardBack)) g.FillPath(fill, path);
                    using (var pen = new Pen(BorderColor)) g.DrawPath(pen, path);
                }
            }
        }
    }
}
