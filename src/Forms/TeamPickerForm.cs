/*
 * Runs a modal dialog that lists team names and hands back the chosen name in SelectedTeam with
 * DialogResult.OK. It returns Retry when the new-team button is pressed, and Cancel on cancel or
 * Escape. The constructor builds the panels, colours and handlers from the current theme and
 * preselects a row. It then hooks Load and Resize to DoLayout, which places the children by hand
 * inside four docked panels. List rows follow the order of _teams, so a row index maps straight
 * back to the raw team name even though Display may append a marker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    /// <summary>
    /// Picks which team's settings to edit when entering Settings. The header carries a
    /// circle badge in the team accent colour; "new team" closes the dialog with Retry.
    /// </summary>
    public class TeamPickerForm : Form
    {
        public string SelectedTeam { get; private set; }

        /// <summary>
        /// Raw team names. Row i of _list always shows _teams[i], and Accept relies on that
        /// pairing.
        /// </summary>
        private readonly List<string> _teams;
        private readonly string _deviceTeam;
        /// <summary>
        /// Stays false until Load. Resize events raised earlier, while the constructor sets
        /// ClientSize and scales the form, are ignored so DoLayout never runs before Load.
        /// </summary>
        private bool _loaded;

        private readonly Panel _stripe = new Panel { Dock = DockStyle.Top, Height = 4 };
        private readonly Panel _header = new Panel { Dock = DockStyle.Top, Height = 84 };
        private readonly Panel _footer = new Panel { Dock = DockStyle.Bottom, Height = 62 };
        private readonly Panel _body = new Panel { Dock = DockStyle.Fill };
        private readonly TeamBadge _badge = new TeamBadge();
        private readonly Label _title = new Label { AutoSize = false, Font = new Font("Segoe UI", 14f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label _subtitle = new Label { AutoSize = false, TextAlign = ContentAlignment.TopLeft };
        private readonly Panel _listFrame = new Panel();
        private readonly ListBox _list = new ListBox { BorderStyle = BorderStyle.None, IntegralHeight = false, Font = new Font("Segoe UI", 12f) };
        private readonly Button _open = new Button { FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
        private readonly Button _cancel = new Button { FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10.5f), DialogResult = DialogResult.Cancel };
        private readonly Button _new = new Button { FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10.5f), AutoSize = true };

        public TeamPickerForm(List<string> teams, string deviceTeam, string currentTeam)
        {
            // A null list becomes an empty one, so the dialog still opens but Open and
            // double-click do nothing.
            _teams = teams ?? new List<string>();
            _deviceTeam = deviceTeam;
            Theme t = ThemeManager.Current;
            Color accent = SettingsPalette.TeamAccent(t);
            // In dark themes the header, footer and badge background are the dialog colour mixed
            // with black at 0.25; in light themes they are plain white.
            Color header = t.IsDark ? ThemeManager.MixColors(t.DialogBack, Color.Black, 0.25f) : Color.White;

            Text = L.T("إعدادات الفريق");
            if (AppIconProvider.Icon != null) Icon = AppIconProvider.Icon;
            RightToLeft = L.RightToLeft;
            RightToLeftLayout = L.Rtl;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 10f);
            BackColor = SettingsPalette.PageBack(t);
            ForeColor = t.DialogFore;
            ClientSize = new Size(460, 440);

            _stripe.BackColor = accent;
            _header.BackColor = header;
            _badge.Accent = accent;
            _title.Text = L.T("اختيار الفريق");
            _title.ForeColor = t.DialogFore;
            _subtitle.Text = L.T("اختر الفريق الذي تريد تعديل إعداداته");
            _subtitle.ForeColor = SettingsPalette.Muted(t);
            // These children take the header colour so they blend into the header panel instead of
            // showing their own backgrounds.
            foreach (Control c in new Control[] { _badge, _title, _subtitle })
            {
                c.BackColor = header;
                _header.Controls.Add(c);
            }

            _listFrame.BackColor = SettingsPalette.CardBorder(t);
            _list.BackColor = SettingsPalette.CardBack(t);
            _list.ForeColor = t.DialogFore;
            // Rows are 1.6 times the font height, truncated to an int. For example, a font height
            // of 21 gives 33.6, which becomes 33.
            _list.ItemHeight = (int)(_list.Font.Height * 1.6f);
            foreach (string name in _teams) _list.Items.Add(Display(name));
            // Matching ignores case. For example, with teams [A, B], currentTeam "C" and
            // deviceTeam "b", this search fails, the fallback below finds "B", and row 1 is
            // preselected.
            int cur = _teams.FindIndex(n => string.Equals(n, currentTeam ?? deviceTeam, StringComparison.OrdinalIgnoreCase));
            if (cur < 0) cur = _teams.FindIndex(n => string.Equals(n, deviceTeam, StringComparison.OrdinalIgnoreCase));
            // Math.Max falls back to row 0 when neither name matches. The Count check keeps
            // SelectedIndex from being set on an empty list, where even 0 is out of range.
            if (_list.Items.Count > 0) _list.SelectedIndex = Math.Max(0, cur);
            _list.DoubleClick += (s, e) => Accept();
            _listFrame.Controls.Add(_list);
            _body.BackColor = BackColor;
            _body.Controls.Add(_listFrame);

            _footer.BackColor = header;
            _open.Text = L.T("فتح الفريق");
            _open.BackColor = accent;
            _open.ForeColor = Color.White;
            _open.FlatAppearance.BorderSize = 0;
            _open.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(accent, Color.White, 0.12f);
            _open.Click += (s, e) => Accept();
            _cancel.Text = L.T("إلغاء");
            _cancel.BackColor = t.ButtonBack;
            _cancel.ForeColor = t.DialogFore;
            _cancel.FlatAppearance.BorderSize = 0;
            _new.Text = "＋  " + L.T("فريق جديد");
            _new.BackColor = header;
            _new.ForeColor = SettingsPalette.TeamBannerFore(t);
            _new.FlatAppearance.BorderSize = 1;
            _new.FlatAppearance.BorderColor = accent;
            _new.Padding = new Padding(10, 0, 10, 0);
            // Retry tells the caller that a new team was requested rather than an existing one
            // picked. SelectedTeam stays null.
            _new.Click += (s, e) => { DialogResult = DialogResult.Retry; Close(); };
            _footer.Controls.Add(_open);
            _footer.Controls.Add(_cancel);
            _footer.Controls.Add(_new);

            // The control added last is docked first. The 4-pixel stripe therefore sits at the
            // very top with the header under it, the footer takes the bottom, and the body fills
            // what is left.
            Controls.Add(_body);
            Controls.Add(_footer);
            Controls.Add(_header);
            Controls.Add(_stripe);
            // Enter runs Accept, which does nothing without a valid selection. Escape goes through
            // _cancel, whose DialogResult closes the dialog.
            AcceptButton = _open;
            CancelButton = _cancel;
            HandleCreated += (s, e) => ThemeManager.ApplyTitleBar(this, t);
            DpiHelper.ScaleForm(this);
            Load += (s, e) => { _loaded = true; DoLayout(); };
            Resize += (s, e) => { if (_loaded) DoLayout(); };
            // Focusing the list once the dialog is visible lets the arrow keys and Enter work at
            // once.
            Shown += (s, e) => _list.Focus();
        }

        /// <summary>
        /// Only the displayed text gets the suffix; _teams keeps the plain name that is returned.
        /// </summary>
        private string Display(string name)
        {
            return string.Equals(name, _deviceTeam, StringComparison.OrdinalIgnoreCase)
                ? name + "   — " + L.T("هذا الجهاز")
                : name;
        }

        private void Accept()
        {
            int i = _list.SelectedIndex;
            // The range guard covers both "no selection" (-1) and any row with no matching entry
            // in _teams.
            if (i < 0 || i >= _teams.Count) return;
            SelectedTeam = _teams[i];
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Positions every child from the current panel sizes, so it must run after docking has
        /// sized the header, body and footer. Spacing values go through DpiHelper.S.
        /// </summary>
        private void DoLayout()
        {
            int m = DpiHelper.S(20), g = DpiHelper.S(8);
            int bd = DpiHelper.S(48);
            // Centres the badge vertically. For example, with an 84-high header and a 48 badge,
            // the top is (84 - 48) / 2 = 18.
            _badge.SetBounds(m, (_header.Height - bd) / 2, bd, bd);
            int tx = m + bd + DpiHelper.S(14);
            int tw = _header.Width - tx - m;
            _title.SetBounds(tx, DpiHelper.S(14), tw, DpiHelper.S(30));
            _subtitle.SetBounds(tx, DpiHelper.S(44), tw, _header.Height - DpiHelper.S(48));
            // The frame is inset by m on each side. The list sits 1 pixel inside it, so the
            // frame's CardBorder colour shows as a 1-pixel border.
            _listFrame.SetBounds(m, DpiHelper.S(18), _body.Width - 2 * m, _body.Height - DpiHelper.S(36));
            _list.SetBounds(1, 1, _listFrame.Width - 2, _listFrame.Height - 2);
            int bw = DpiHelper.S(112), bh = DpiHelper.S(36);
            int by = (_footer.Height - bh) / 2;
            // Cancel is anchored to the right margin, Open sits a gap g to its left, and the
            // auto-sized new-team button sits at the left margin. All three are vertically centred
            // in the footer.
            _cancel.SetBounds(_footer.Width - m - bw, by, bw, bh);
            _open.SetBounds(_cancel.Left - g - bw, by, bw, bh);
            _new.Height = bh;
            _new.Location = new Point(m, by);
        }

        /// <summary>
        /// Round header badge drawn entirely in OnPaint: an accent disc with white figures on top.
        /// </summary>
        private class TeamBadge : Control
        {
            public Color Accent = Color.Orange;
            public TeamBadge()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                // Clearing to the parent's colour makes the corners outside the disc match the
                // header.
                g.Clear(Parent != null ? Parent.BackColor : BackColor);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The disc is 2 pixels smaller than the shorter side and centred. Shapes are
                // scaled in units of d / 48; for example, a 50×50 control gives d = 48, u = 1 and
                // cx = cy = 1.
                float d = Math.Min(Width, Height) - 2f;
                float cx = (Width - d) / 2f, cy = (Height - d) / 2f;
                float u = d / 48f;
                using (var b = new SolidBrush(Accent)) g.FillEllipse(b, cx, cy, d, d);
                float x = cx + d / 2f, y = cy + d / 2f;
                using (var white = new SolidBrush(Color.White))
                using (var badge = new SolidBrush(Accent))
                {
                    // The first head and half-ellipse are drawn to the right of centre. The second
                    // set is drawn over them with accent-coloured shapes slightly larger than
                    // their white ones, which leaves an accent outline separating the two.
                    g.FillEllipse(white, x + 1 * u, y - 11 * u, 9 * u, 9 * u);
                    g.FillPie(white, x - 2 * u, y - 1 * u, 15 * u, 16 * u, 180, 180);
                    g.FillEllipse(badge, x - 11.5f * u, y - 10.5f * u, 12 * u, 12 * u);
                    g.FillEllipse(white, x - 10 * u, y - 9 * u, 9 * u, 9 * u);
                    g.FillPie(badge, x - 15.5f * u, y + 0.5f * u, 20 * u, 19 * u, 180, 180);
                    g.FillPie(white, x - 14 * u, y + 2 * u, 17 * u, 16 * u, 180, 180);
                }
            }
        }
    }
}
