/*
 * Builds a modal confirmation dialog that lists pending setting changes before they are written:
 * one card per section, and one row per change showing the name, the old value struck through, an
 * arrow, and the new value in a pill. The Apply button carries DialogResult.OK and the Back button
 * carries Cancel. The constructor builds the header, a scrolling body and the footer, then
 * DPI-scales the form once. Two closures, placeFooter and layoutBody, do the positioning that
 * depends on width, and they run again on resize and when the form is first shown.
 * ChangeRow.LayoutRow sizes each row from measured text, while ValuePill and CheckBadge paint
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    /// <summary>
    /// One pending change as the dialog shows it. Section is the grouping key for cards, and a null
    /// Section falls into the "" group. Name, OldValue and NewValue are shown as text. Any entry
    /// with TeamShared set adds the team note to the footer of a non-team dialog.
    /// </summary>
    public class SettingChange
    {
        public string Section;
        public string Name;
        public string OldValue;
        public string NewValue;
        public bool TeamShared;
    }

    /// <summary>
    /// Read-only review gate shown after Apply and before anything is written:
    /// everything that will change is listed here, grouped by section, so the
    /// application never changes settings the user cannot see first.
    /// </summary>
    public class ApplyReviewForm : Form
    {
        /// <summary>
        /// Used only to give the scrolling body dark-themed scrollbars when the theme is dark.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);

        /// <summary>
        /// Plain apply path: the same dialog without team styling, and with the team-shared note
        /// shown when any change has TeamShared set.
        /// </summary>
        public ApplyReviewForm(IList<SettingChange> changes) : this(changes, false)
        {
        }

        /// <param name="changes">What will actually be written, in order.</param>
        /// <param name="team">True when called from the team-publish path: the dialog
        /// banners it as a team write, and the note about team-shared changes
        /// is not shown again.</param>
        public ApplyReviewForm(IList<SettingChange> changes, bool team)
        {
            // Colors are read from this theme once, while the controls are built. A later theme
            // change does not repaint these controls.
            var t = ThemeManager.Current;

            // Team publish gets its own identity so the final confirmation is
            // unmistakably the team write.
            var accent = team ? SettingsPalette.TeamAccent(t) : SettingsPalette.Accent(t);

            Text = team ? L.T("تغييرات الفريق") : L.T("مراجعة التغييرات");
            if (AppIconProvider.Icon != null) Icon = AppIconProvider.Icon;
            RightToLeft = L.RightToLeft;
            RightToLeftLayout = L.Rtl;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(640, 520); // sane default; DpiHelper.ScaleForm resizes below
            BackColor = SettingsPalette.PageBack(t);
            ForeColor = t.DialogFore;

            // Header and footer share this color. In the dark theme it is the dialog background
            // darkened 25% toward black, so both bands stand apart from the page.
            var headerBack = t.IsDark
                ? ThemeManager.MixColors(t.DialogBack, Color.Black, 0.25f)
                : Color.White;

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 76,
                BackColor = headerBack,
                Padding = new Padding(20, 14, 20, 10)
            };
            // The badge docks Left, but it is added to the header after headerText. WinForms docks
            // controls from the last added to the first, so the badge claims its 48 px before the
            // Fill panel takes the rest.
            var badge = new CheckBadge { Dock = DockStyle.Left, Width = 48, Accent = accent };
            var headerText = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 0, 0), BackColor = headerBack };
            var lblTitle = new Label
            {
                Text = team ? L.T("تغييرات الفريق") : L.T("مراجعة التغييرات"),
                Dock = DockStyle.Top,
                Height = 30,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = t.DialogFore,
                TextAlign = ContentAlignment.MiddleLeft
            };
            var lblSub = new Label
            {
                Text = team ? L.T("ستُطبَّق التغييرات التالية على كل أجهزة الفريق") : L.T("ستُطبَّق التغييرات التالية على TelmeTor الآن"),
                Dock = DockStyle.Top,
                Height = 22,
                ForeColor = SettingsPalette.Muted(t),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // The subtitle is added before the title, so the title docks to the top first and the
            // subtitle stacks directly under it.
            headerText.Controls.Add(lblSub);
            headerText.Controls.Add(lblTitle);
            header.Controls.Add(headerText);
            header.Controls.Add(badge);

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 62,
                BackColor = headerBack
            };
            var btnApply = new Button
            {
                Text = team ? L.T("تطبيق على الفريق") : L.T("تطبيق"),
                Size = new Size(team ? 170 : 130, 36),
                DialogResult = DialogResult.OK,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            };
            btnApply.FlatAppearance.BorderSize = 0;
            btnApply.BackColor = accent;
            btnApply.ForeColor = Color.White;
            // The hover color is the accent blended 12% toward white, which keeps the flat button
            // visibly reactive without a border.
            btnApply.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(btnApply.BackColor, Color.White, 0.12f);
            var btnBack = new Button
            {
                Text = L.T("رجوع"),
                Size = new Size(130, 36),
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat
            };
            btnBack.FlatAppearance.BorderSize = 0;
            btnBack.BackColor = t.ButtonBack;
            btnBack.ForeColor = t.DialogFore;
            footer.Controls.Add(btnApply);
            footer.Controls.Add(btnBack);

            Label lblTeam = null;
            // The note is skipped on the team path, where every change is a team write anyway, and
            // it is shown only when at least one change is team-shared.
            if (!team && changes.Any(c => c.TeamShared))
            {
                lblTeam = new Label
                {
                    Text = L.T("بعض التغييرات تُطبَّق على كل أجهزة الفريق"),
                    AutoSize = true,
                    ForeColor = SettingsPalette.Muted(t)
                };
                footer.Controls.Add(lblTeam);
            }

            // Button placement is computed manually (Location) rather than Dock.
            Action placeFooter = () =>
            {
                // Both buttons are centered vertically on the Apply button's height. At 100%
                // scale, a 62 px footer and 36 px buttons give cy = 13. Back sits 20 px from the
                // right edge, and Apply sits 10 px to its left.
                int cy = (footer.Height - btnApply.Height) / 2;
                btnBack.Location = new Point(footer.Width - DpiHelper.S(20) - btnBack.Width, cy);
                btnApply.Location = new Point(btnBack.Left - DpiHelper.S(10) - btnApply.Width, cy);
                if (lblTeam != null)
                    lblTeam.Location = new Point(DpiHelper.S(20), (footer.Height - lblTeam.Height) / 2);
            };
            // Keeps the buttons pinned to the right edge whenever the footer width changes, for
            // example after DPI scaling.
            footer.Resize += (s, e) => placeFooter();

            // The cards (one per section) are stacked by a top-down
            // FlowLayoutPanel that takes the area between header and footer.
            var body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(20, 16, 20, 8),
                BackColor = BackColor
            };

            var cards = new List<SettingsCard>();
            // LINQ GroupBy keeps the order in which each section first appears, and it keeps the
            // order of rows within a section. Cards therefore follow the caller's list.
            foreach (var group in changes.GroupBy(c => c.Section ?? ""))
            {
                var card = new SettingsCard
                {
                    CardBack = SettingsPalette.CardBack(t),
                    BorderColor = SettingsPalette.CardBorder(t),
                    BackColor = SettingsPalette.CardBack(t),
                    Margin = new Padding(0, 0, 0, 12)
                };
                card.Controls.Add(new Label
                {
                    Text = group.Key,
                    AutoSize = true,
                    Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                    ForeColor = t.DialogFore,
                    Margin = new Padding(0, 4, 0, 4)
                });
                var firstRow = true;
                foreach (var c in group)
                {
                    // Dividers go between rows only, not above the first row. The width of 100 is
                    // a placeholder that layoutBody replaces with the card's inner width, finding
                    // the panel through its "divider" tag.
                    if (!firstRow)
                        card.Controls.Add(new Panel
                        {
                            Height = 1,
                            Width = 100,
                            BackColor = SettingsPalette.CardBorder(t),
                            Margin = Padding.Empty,
                            Tag = "divider"
                        });
                    firstRow = false;
                    // The row gets the card background so its labels and pill blend into the card.
                    // Its size is set later by LayoutRow.
                    card.Controls.Add(new ChangeRow(c, t)
                    {
                        Margin = Padding.Empty,
                        BackColor = card.CardBack
                    });
                }
                body.Controls.Add(card);
                cards.Add(card);
            }

            // Sizes are final only once the body has its real width. Each card
            // is locked to the same width (MinimumSize = MaximumSize = width),
            // and rows are re-flowed so each value pill hugs the text it holds.
            Action layoutBody = () =>
            {
                // Scrollbar width is always subtracted, so cards do not overlap the scrollbar when
                // enough rows make it appear. For example, a 600 px body with 40 px of padding, a
                // 17 px scrollbar and 4 px of slack gives cards 539 px wide.
                var cardW = body.ClientSize.Width
                    - body.Padding.Horizontal
                    - SystemInformation.VerticalScrollBarWidth
                    - DpiHelper.S(4);
                // Before the body has a real size, or when it is shrunk to nothing, the width is
                // zero or negative. Layout is skipped then and runs again on the next resize or on
                // Shown.
                if (cardW <= 0) return;
                body.SuspendLayout();
                foreach (var card in cards)
                {
                    // A height of 0 in MinimumSize and MaximumSize leaves the height
                    // unconstrained, so only the width is fixed.
                    card.MinimumSize = new Size(cardW, 0);
                    card.MaximumSize = new Size(cardW, 0);
                    var inner = cardW - card.Padding.Horizontal;
                    foreach (Control ctrl in card.Controls)
                    {
                        if (ctrl is ChangeRow row)
                            row.LayoutRow(inner);
                        else if (Equals(ctrl.Tag, "divider"))
                            ctrl.Width = inner;
                    }
                }
                // Layout is suspended while every card and row is resized, so the flow panel
                // reflows once instead of once per control.
                body.ResumeLayout(true);
            };
            body.Resize += (s, e) => layoutBody();

            // The dark scrollbar theme needs a window handle, so it is applied on HandleCreated.
            // Any failure is ignored and the default scrollbars stay.
            if (ThemeManager.Current.IsDark)
                body.HandleCreated += (s, e) =>
                {
                    try { SetWindowTheme(body.Handle, "DarkMode_Explorer", null); } catch { }
                };

            // Docking order matters: the footer must be added before the
            // header and after the Fill body, so DockStyle.Fill does not claim
            // the whole client area. Order: Fill first, then Bottom, then Top.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);
            // The team accent strip is added last, so it docks first and sits above the header at
            // the very top of the window.
            if (team)
                Controls.Add(new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 5,
                    BackColor = accent
                });

            // Enter presses Apply and Esc presses Back. The DialogResult on each button closes a
            // modal dialog with that result.
            AcceptButton = btnApply;
            CancelButton = btnBack;
            HandleCreated += (s, e) => ThemeManager.ApplyTitleBar(this, t);

            // The form and its controls are DPI-adjusted once, here.
            DpiHelper.ScaleForm(this);
            // Runs once after scaling so the buttons already have correct positions before the
            // first resize event.
            placeFooter();

            // Final layout happens after DpiHelper.ScaleForm has resized
            // every child, once the form is shown.
            Shown += (s, e) =>
            {
                // The body has its final width only once the form is shown. Focus goes to Apply,
                // so Enter confirms right away.
                layoutBody();
                placeFooter();
                btnApply.Focus();
            };
        }

        /// <summary>
        /// Paints a filled accent circle with a white check mark in the header.
        /// </summary>
        private sealed class CheckBadge : Control
        {
            public Color Accent = Color.FromArgb(59, 130, 246);

            public CheckBadge()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                // Clearing to the parent's color makes the corners outside the circle match the
                // header band.
                g.Clear(Parent != null ? Parent.BackColor : BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The circle fits the smaller side with 2 px of margin on each side. A 48 × 52
                // area gives a 44 px circle, and its pen width is max(2, 44/12) ≈ 3.7 px. The
                // check points are fractions of that circle, so the mark scales with it.
                var size = Math.Min(Width, Height) - 4;
                var r = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
                using (var b = new SolidBrush(Accent))
                    g.FillEllipse(b, r);
                using (var p = new Pen(Color.White, Math.Max(2f, size / 12f)))
                {
                    p.StartCap = LineCap.Round;
                    p.EndCap = LineCap.Round;
                    p.LineJoin = LineJoin.Round;
                    g.DrawLines(p, new[]
                    {
                        new PointF(r.X + size * 0.28f, r.Y + size * 0.52f),
                        new PointF(r.X + size * 0.44f, r.Y + size * 0.67f),
                        new PointF(r.X + size * 0.73f, r.Y + size * 0.36f)
                    });
                }
            }
        }

        // A value pill: a rounded background with the text centered inside it.
        private sealed class ValuePill : Control
        {
            public ValuePill()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            }

            // Sized to the text, capped by the given maximum width.
            public void FitToText(int maxWidth)
            {
                // The text is measured on one line with no padding. Horizontal and vertical
                // padding is then added, and only the width is capped, so a long value is cut with
                // an ellipsis when painted.
                var textSize = TextRenderer.MeasureText(Text, Font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                Size = new Size(
                    Math.Min(maxWidth, textSize.Width + DpiHelper.S(20)),
                    textSize.Height + DpiHelper.S(10));
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var t = ThemeManager.Current;
                var g = e.Graphics;
                g.Clear(Parent != null ? Parent.BackColor : BackColor);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A corner radius of half the height gives fully round ends, forming a capsule.
                using (var path = SettingsPalette.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), (Height - 1) / 2f))
                using (var brush = new SolidBrush(SettingsPalette.PillBack(t)))
                    g.FillPath(brush, path);
                var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
                            | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                // In right-to-left mode, the text reading order follows the layout direction.
                if (L.Rtl) flags |= TextFormatFlags.RightToLeft;
                TextRenderer.DrawText(g, Text, Font,
                    new Rectangle(DpiHelper.S(6), 0, Width - DpiHelper.S(12), Height),
                    SettingsPalette.PillFore(t), flags);
            }
        }

        // Name | old value → new value pill. Children are placed with explicit
        // bounds; the name label is measured at its width-wrapped height and
        // centered vertically in the row.
        private sealed class ChangeRow : Panel
        {
            private readonly Label _name, _old, _arrow;
            private readonly ValuePill _new;

            /// <summary>
            /// Empty or null old and new values show as a dash, so the row always has something to
            /// strike through and something to fill the pill with. UseMnemonic is off so that an
            /// '&amp;' in a name or value shows literally.
            /// </summary>
            public ChangeRow(SettingChange c, Theme t)
            {
                _name = new Label
                {
                    Text = c.Name ?? "",
                    AutoSize = false,
                    ForeColor = t.DialogFore,
                    UseMnemonic = false
                };
                _old = new Label
                {
                    Text = string.IsNullOrEmpty(c.OldValue) ? "—" : c.OldValue,
                    AutoSize = false,
                    AutoEllipsis = true,
                    ForeColor = SettingsPalette.Muted(t),
                    UseMnemonic = false,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Strikeout),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                _arrow = new Label
                {
                    Text = L.Rtl ? "←" : "→",
                    AutoSize = false,
                    ForeColor = SettingsPalette.Muted(t),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 11f)
                };
                _new = new ValuePill
                {
                    Text = string.IsNullOrEmpty(c.NewValue) ? "—" : c.NewValue
                };
                Controls.Add(_name);
                Controls.Add(_old);
                Controls.Add(_arrow);
                Controls.Add(_new);
            }

            /// <summary>
            /// Lays the row out from right to left within the given width: new-value pill, arrow,
            /// old value, then the name takes what remains. The two value columns are each capped
            /// at a third of the width, with a floor of 80 px.
            /// </summary>
            public void LayoutRow(int width)
            {
                var gap = DpiHelper.S(8);
                var pad = DpiHelper.S(8);
                // Worked example at 100% scale with width 500: maxSide = 166. A pill of 80, an old
                // value of 44 and an arrow of 24, with two 8 px gaps, give usedW = 164, so nameW =
                // 500 − 164 − 16 = 320.
                var maxSide = Math.Max(DpiHelper.S(80), width / 3);
                _new.FitToText(maxSide);
                var oldSize = TextRenderer.MeasureText(_old.Text, _old.Font,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                var oldW = Math.Min(maxSide, oldSize.Width + DpiHelper.S(4));
                var arrowW = DpiHelper.S(24);
                var usedW = _new.Width + gap + arrowW + gap + oldW;
                var nameW = Math.Max(DpiHelper.S(100), width - usedW - DpiHelper.S(16));
                // each label gets a couple of px of slack beyond its measured height
                var nameSize = TextRenderer.MeasureText(_name.Text, _name.Font,
                    new Size(nameW, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                // The row is as tall as the tallest of the wrapped name, the pill and a 26 px
                // floor, plus 8 px above and below. A long name therefore makes the row taller
                // instead of being clipped.
                var rowH = Math.Max(Math.Max(nameSize.Height + DpiHelper.S(2), _new.Height), DpiHelper.S(26)) + 2 * pad;
                Size = new Size(width, rowH);
                _name.SetBounds(0, (rowH - nameSize.Height - 2) / 2, nameW,
                    nameSize.Height + DpiHelper.S(2));
                // rx walks left from the right edge. In the example, the pill starts at 420, the
                // arrow at 388 and the old value at 336, leaving a 16 px gap after the 320 px
                // name.
                var rx = width;
                rx -= _new.Width;
                _new.Location = new Point(rx, (rowH - _new.Height) / 2);
                rx -= gap + arrowW;
                // The arrow and the old value span the full row height and center their text, so
                // they line up with the pill without any explicit y math.
                _arrow.SetBounds(rx, 0, arrowW, rowH);
                rx -= gap + oldW;
                _old.SetBounds(rx, 0, oldW, rowH);
            }
        }
    }
}
