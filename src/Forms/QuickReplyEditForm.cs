using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    // Add / edit a saved quick reply (title + text + which services it appears in).
    public class QuickReplyEditForm : Form
    {
        public QuickReply Result { get; private set; }
        private readonly QuickReply _reply;
        private readonly List<ServiceItem> _services;

        // Convenience overload: not in team mode.
        public QuickReplyEditForm(QuickReply existing, List<ServiceItem> services, string initialText,
            bool teamConfigured) : this(existing, services, initialText, teamConfigured, false)
        { }

        // `teamMode` = editing the SHARED list: forced shared, the
        // local/shared scope picker is hidden and a note is shown instead.
        public QuickReplyEditForm(QuickReply existing, List<ServiceItem> services, string initialText,
            bool teamConfigured, bool teamMode)
        {
            // New replies get a fresh id. Existing ones are edited on a clone, so cancelling
            // leaves the caller's object unchanged.
            _reply = existing == null ? new QuickReply
            {
                Id = QuickReply.NewId(),
                LocalOnly = teamConfigured && !teamMode,    // team-configured → new ones default to this device only
            } : existing.Clone();
            // Editing the shared list always saves as shared, even when an existing reply was
            // marked local.
            if (teamMode) _reply.LocalOnly = false;
            _services = (services ?? new List<ServiceItem>()).OrderBy(s => s.Order).ToList();

            Text = existing == null ? L.T("نص محفوظ جديد") : L.T("تعديل نص محفوظ");
            if (AppIconProvider.Icon != null) Icon = AppIconProvider.Icon;
            RightToLeft = L.RightToLeft; RightToLeftLayout = L.Rtl;
            FormBorderStyle = FormBorderStyle.FixedSingle; MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(800, 520);
            Font = new Font("Segoe UI", 10F);

            // Everything under a single side margin, grouped under bold section headings
            // with thin divider lines, in two columns (name→keyword→text  |  where→team).
            const int C = 360;
            var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 56 };
            Controls.Add(body); Controls.Add(bottom);
            _body = body; _bottom = bottom;
            body.Controls.Add(_colSep);

            // -------- Column A: identity + the text --------
            AddSection(_colA, "التعريف", first: true);
            AddTo(_colA, MakeLabel(L.T("التسمية:")));
            _txtTitle.Width = C; _wide.Add(_txtTitle);
            _txtTitle.Text = _reply.Title ?? "";
            AddTo(_colA, _txtTitle);
            AddTo(_colA, MakeLabel(L.T("كلمة الاستدعاء (اختيارية):")));
            _txtShortcut.Width = 220; _txtShortcut.Text = _reply.Shortcut ?? "";
            AddTo(_colA, _txtShortcut);
            AddTo(_colA, MakeNote(L.T("تُكتب بعد / أو \\ في مربع الكتابة، مثل: /ترحيب"), C));
            AddSection(_colA, "النص", first: false);
            _txtText.Multiline = true; _txtText.AcceptsReturn = true;
            _txtText.ScrollBars = ScrollBars.Vertical; _txtText.Size = new Size(C, 200);
            _wide.Add(_txtText);
            _txtText.Text = NormalizeNewLines(existing == null ? (initialText ?? "") : _reply.Text);
            AddTo(_colA, _txtText);

            // -------- Column B: where --------
            AddSection(_colB, "أين يظهر", first: true);
            _chkAll.Text = L.T("كل الأرقام (كل الخدمات)");
            _chkAll.AutoSize = true;
            _chkAll.Checked = _reply.IsForAllServices();
            _chkAll.CheckedChanged += (s, e) => _lstServices.Enabled = !_chkAll.Checked;
            AddTo(_colB, _chkAll);
            _lstServices.Size = new Size(C, 150); _wide.Add(_lstServices);
            _lstServices.CheckOnClick = true; _lstServices.IntegralHeight = false;
            foreach (var s in _services)
            {
                string lbl = s.Name + (s.IsWhatsApp() ? L.T("  (واتساب)") : "");
                // When the reply is for all services, every item starts unchecked, so unticking
                // "all" starts from an empty selection.
                _lstServices.Items.Add(lbl, !_reply.IsForAllServices() && _reply.ServiceIds.Contains(s.Id));
            }
            _lstServices.Enabled = !_chkAll.Checked;
            AddTo(_colB, _lstServices);

            // -------- Team scope --------
            if (teamMode)
            {
                AddSection(_colB, "النطاق", first: false);
                AddTo(_colB, MakeNote("👥  " + L.T("سيُضاف هذا النص لكل أجهزة الفريق."), C));
                _rdoShared.Checked = true;
            }
            else if (teamConfigured)
            {
                AddSection(_colB, "النطاق", first: false);
                _rdoShared.Text = L.T("🔗 عام لكل أجهزة الفريق"); _rdoShared.AutoSize = true;
                _rdoLocal.Text = L.T("خاص بهذا الجهاز فقط"); _rdoLocal.AutoSize = true;
                _rdoShared.Checked = !_reply.LocalOnly; _rdoLocal.Checked = _reply.LocalOnly;
                AddTo(_colB, _rdoShared); AddTo(_colB, _rdoLocal);
            }
            else { _rdoShared.Checked = !_reply.LocalOnly; _rdoLocal.Checked = _reply.LocalOnly; }

            // -------- buttons --------
            var btnOk = new Button { Text = L.T("حفظ"), Size = new Size(110, 34) };
            var btnCancel = new Button { Text = L.T("إلغاء"), Size = new Size(110, 34), DialogResult = DialogResult.Cancel };
            btnOk.Click += (s, e) => Save();
            bottom.Controls.Add(btnOk); bottom.Controls.Add(btnCancel);
            // Buttons sit at a fixed offset from the right edge of the bottom panel, so they are
            // re-placed whenever its width changes.
            Action place = () => { btnOk.Location = new Point(bottom.Width - DpiHelper.S(250), DpiHelper.S(11)); btnCancel.Location = new Point(bottom.Width - DpiHelper.S(130), DpiHelper.S(11)); };
            bottom.Resize += (s, e) => place();
            CancelButton = btnCancel;
            ThemeManager.ApplyToDialog(this, ThemeManager.Current);
            bottom.BackColor = ThemeManager.Current.SidebarBottomBack;
            ApplySectionColors();
            // The column separator takes the divider color once the theme has been applied,
            // falling back to gray if there are no dividers.
            _colSep.BackColor = _lines.Count > 0 ? _lines[0].BackColor : Color.Gray;

            // All pixel sizes above are in "design px" (96 DPI) — scale them to the real
            // mode/monitor once, here, so nothing can stack on another.
            DpiHelper.ScaleForm(this);
            // Placed again after scaling, because ScaleForm changes the bottom panel's width.
            place();

            // The body lays out itself whenever its width changes (initial size, screen
            // resize, or the scrollbar appearing) and whenever the form is first shown.
            body.Resize += (s, e) => DoLayout();
            Load += (s, e) => FitToContentAndScreen();
            // Focuses the title when it is empty, otherwise the text, so typing starts in the
            // field most likely needed.
            Shown += (s, e) => { if (string.IsNullOrWhiteSpace(_txtTitle.Text)) _txtTitle.Focus(); else _txtText.Focus(); };
        }

        private const int _colWidth = 360;
        private readonly TextBox _txtTitle = new TextBox();
        private readonly TextBox _txtShortcut = new TextBox();
        private readonly TextBox _txtText = new TextBox();
        private readonly CheckBox _chkAll = new CheckBox();
        private readonly CheckedListBox _lstServices = new CheckedListBox();
        private readonly RadioButton _rdoShared = new RadioButton();
        private readonly RadioButton _rdoLocal = new RadioButton();
        private Panel _body; private Panel _bottom;
        private bool _twoCols;
        private readonly List<Control> _wide = new List<Control>();
        private readonly List<Panel> _lines = new List<Panel>();
        private readonly List<Label> _notes = new List<Label>();
        private readonly List<Control> _colA = new List<Control>();
        private readonly List<Control> _colB = new List<Control>();
        private readonly Panel _colSep = new Panel { Width = 1 };
        private bool _inLayout;

        private static Label MakeLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 10, 0, 4) };
        }

        /// <summary>Small heading that starts a logical group of settings.</summary>
        private void AddSection(Control parent, string key, bool first)
        {
            parent.Controls.Add(new Label
            {
                Text = L.T(key), AutoSize = true, Font = new Font("Segoe UI", 11.5F, FontStyle.Bold),
                Margin = new Padding(0, first ? 2 : 16, 0, 3)
            });
            var line = new Panel { Height = 1, Width = 480, Margin = new Padding(0, 0, 0, 2) };
            _lines.Add(line);
            _wide.Add(line);
            parent.Controls.Add(line);
        }

        /// <summary>An explanatory note: wraps and wins its height over fixed rows in the stack
        /// (SetColumnWidth re-measures it at the final column width).</summary>
        private Label MakeNote(string text, int width)
        {
            var note = new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(width, 0),
                Font = new Font("Segoe UI", 9F), Margin = new Padding(0, 3, 0, 2)
            };
            _notes.Add(note);
            return note;
        }

        /// <summary>Linear blend of two colors (0 = a, 1 = b).</summary>
        private static Color Mix(Color a, Color b, float t)
        {
            // Example: black to white at t = 0.25 gives (63, 63, 63), since the cast truncates.
            // The alpha channel is always opaque.
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                                  (int)(a.G + (b.G - a.G) * t),
                                  (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>Repaints the section dividers and note labels to match the current theme.</summary>
        private void ApplySectionColors()
        {
            Theme th = ThemeManager.Current;
            foreach (var line in _lines) line.BackColor = Mix(th.DialogBack, th.DialogFore, 0.25f);
            foreach (var note in _notes) note.ForeColor = Mix(th.DialogBack, th.DialogFore, 0.60f);
        }

        /// <summary>Registers a control under a column.</summary>
        private void AddTo(List<Control> col, Control c)
        {
            col.Add(c);
            _body.Controls.Add(c);
        }

        /// <summary>Heading + divider registered under a column.</summary>
        private void AddSection(List<Control> col, string key, bool first)
        {
            AddTo(col, new Label
            {
                Text = L.T(key), AutoSize = true, Font = new Font("Segoe UI", 11.5F, FontStyle.Bold),
                Margin = new Padding(0, first ? 2 : 16, 0, 3)
            });
            var line = new Panel { Height = 1, Width = _colWidth, Margin = new Padding(0, 0, 0, 2) };
            _lines.Add(line); _wide.Add(line);
            AddTo(col, line);
        }

        /// <summary>Total height of the column when the one flexible control is collapsed to 0.</summary>
        private int FixedHeight(List<Control> col, Control flex)
        {
            int h = 0;
            foreach (var c in col)
            {
                h += c.Margin.Top + c.Margin.Bottom;
                // The flexible control adds only its margins. Its height is whatever Stack assigns
                // later.
                if (!ReferenceEquals(c, flex)) h += c.Height;
            }
            return h;
        }

        /// <summary>Resizes a column's fields to one width and re-wraps its notes so heights
        /// measured after this are real.</summary>
        private void SetColumnWidth(List<Control> col, int width)
        {
            foreach (var c in col)
            {
                if (_wide.Contains(c)) c.Width = width;
                else if (c is Label && _notes.Contains((Label)c))
                {
                    // Notes wrap, so their height depends on the column width — re-measure
                    // with the width forced, otherwise rows stacked after them overlap them.
                    var note = (Label)c;
                    Size m = TextRenderer.MeasureText(note.Text, note.Font, new Size(width, int.MaxValue),
                        TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                    // AutoSize is turned off, otherwise the label would resize itself and undo the
                    // measured height. MaximumSize is cleared so it cannot cap the new size.
                    note.AutoSize = false; note.MaximumSize = Size.Empty;
                    // The height gets a small DPI-scaled pad so the last wrapped line is not
                    // clipped.
                    note.Size = new Size(width, m.Height + DpiHelper.S(2));
                }
                else if (c.Width > width) c.Width = width;
            }
        }

        /// <summary>Stacks a column top-down; `flex` is the control that takes all remaining
        /// height. Stored Y coordinates + the body's AutoScrollPosition, so the stack stays
        /// non-overlapping at any width/zoom. Returns the bottom edge of the column.</summary>
        private int Stack(List<Control> col, int x, int y, Control flex, int flexH)
        {
            foreach (var c in col)
            {
                y += c.Margin.Top;
                if (ReferenceEquals(c, flex)) c.Height = flexH;
                // AutoScrollPosition.Y is zero or negative when the body is scrolled, so adding it
                // turns the stored content Y into a client coordinate. Without it, a relayout
                // while scrolled would shift every control.
                c.Location = new Point(x, y + _body.AutoScrollPosition.Y);
                y += c.Height + c.Margin.Bottom;
            }
            return y;
        }

        /// <summary>Chooses the one- or two-column layout for the current body width and
        /// repositions every control (absolute stored-Y coordinates). Also run on every body resize.</summary>
        private void DoLayout()
        {
            // Changing sizes and locations below can resize the body and fire Resize again; this
            // flag makes those nested calls return at once instead of recursing.
            if (_body == null || _inLayout) return;
            _inLayout = true;
            try
            {
                int side = DpiHelper.S(18), gap = DpiHelper.S(28);
                var body = _body;
                int topMargin = DpiHelper.S(12), bottomMargin = DpiHelper.S(12);
                // Adds the scrollbar width back, so the one/two-column choice and the column
                // widths don't change just because the vertical scrollbar appeared or disappeared.
                int clientW = body.ClientSize.Width + (body.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0);
                int availH = body.ClientSize.Height - topMargin - bottomMargin;
                int MIN_TEXT = DpiHelper.S(110), MIN_LIST = DpiHelper.S(80);
                // Example at 96 DPI: a body 800 wide minus 2×18 side margins leaves 764, which is
                // at least 620, so two columns are used.
                _twoCols = (clientW - 2 * side) >= DpiHelper.S(620);

                if (_twoCols)
                {
                    // Example: (800 − 36 − 28) / 2 = 368 px per column.
                    int colW = (clientW - 2 * side - gap) / 2;
                    SetColumnWidth(_colA, colW);
                    SetColumnWidth(_colB, colW);
                    // Each column grows as one unit; the flexible control (text box / list) takes
                    // whatever height is left so both span the same vertical range.
                    int textH = Math.Max(MIN_TEXT, availH - FixedHeight(_colA, _txtText));
                    // The list is given at least MIN_LIST, even when that pushes the content past
                    // the visible height and causes scrolling.
                    int listH = Math.Max(MIN_LIST, availH - FixedHeight(_colB, _lstServices));
                    int contentH = Math.Max(FixedHeight(_colA, _txtText) + textH, FixedHeight(_colB, _lstServices) + listH);

                    // The +1 absorbs a one-pixel rounding difference, so content that exactly
                    // fills the space does not shrink the columns for a scrollbar.
                    if (contentH > availH + 1)
                    {
                        // Not everything fits even at the minimums: narrow the columns
                        // to leave room for the vertical scrollbar.
                        colW = (clientW - 2 * side - gap - SystemInformation.VerticalScrollBarWidth) / 2;
                        SetColumnWidth(_colA, colW);
                        SetColumnWidth(_colB, colW);
                    }

                    Stack(_colA, side, topMargin, _txtText, textH);
                    Stack(_colB, side + colW + gap, topMargin, _lstServices, listH);
                    _colSep.Visible = true;
                    _colSep.Bounds = new Rectangle(side + colW + gap / 2, topMargin + body.AutoScrollPosition.Y + DpiHelper.S(4),
                        1, Math.Max(availH, contentH) - DpiHelper.S(8));
                }
                else
                {
                    // Narrow: one stacked column.
                    int colW = clientW - 2 * side - SystemInformation.VerticalScrollBarWidth;
                    SetColumnWidth(_colA, colW);
                    SetColumnWidth(_colB, colW);
                    _colSep.Visible = false;
                    int y = Stack(_colA, side, topMargin, _txtText, DpiHelper.S(130));
                    // In one column the text box is fixed at 130 design px. The list takes its
                    // natural height, clamped to 80–150.
                    Stack(_colB, side, y + DpiHelper.S(6), _lstServices, NaturalListHeight(DpiHelper.S(80), DpiHelper.S(150)));
                }
            }
            finally { _inLayout = false; }
        }

        /// <summary>Height of the services list at its natural size (one row per item).</summary>
        private int NaturalListHeight(int min, int max)
        {
            int rows = Math.Max(1, _lstServices.Items.Count);
            // Example: 5 items with ItemHeight 17 gives 5×17 + 6 = 91, which lies within 80–150.
            // An empty list still counts as one row.
            return Math.Max(min, Math.Min(max, rows * _lstServices.ItemHeight + DpiHelper.S(6)));
        }

        /// <summary>
        /// Sizes the dialog to its content: width up to ~800 px (within 95% of the screen),
        /// height = the laid-out content plus buttons, up to 90% of the monitor; then
        /// centers it over the owner, kept inside the working area.
        /// </summary>
        private void FitToContentAndScreen()
        {
            try
            {
                // Uses the owner's monitor when there is an owner, so the dialog sizes to the
                // screen it will appear on.
                Rectangle wa = Screen.FromControl(Owner != null ? (Control)Owner : this).WorkingArea;
                int chrome = Width - ClientSize.Width;
                int hChrome = Height - ClientSize.Height;

                // Width: up to ~800, never wider than 95% of the working area.
                int want = Math.Min(DpiHelper.S(800), (int)(wa.Width * 0.95) - chrome);
                ClientSize = new Size(want, ClientSize.Height);
                // Scrolls back to the top first, so the layout and the height measured below start
                // from a zero offset.
                _body.AutoScrollPosition = new Point(0, 0);

                // Natural content heights as laid out above.
                DoLayout();
                int topMargin = DpiHelper.S(12), bottomMargin = DpiHelper.S(12);
                int wantHeight;
                if (_twoCols)
                {
                    // The text box is given 220 design px of natural height when the dialog is
                    // sized.
                    int textNat = FixedHeight(_colA, _txtText) + DpiHelper.S(220);
                    int listNat = FixedHeight(_colB, _lstServices) + NaturalListHeight(DpiHelper.S(150), DpiHelper.S(300));
                    wantHeight = Math.Max(textNat, listNat) + topMargin + bottomMargin;
                }
                else
                {
                    int contentBottom = 0;
                    foreach (var c in _colA.Concat(_colB))
                        contentBottom = Math.Max(contentBottom, c.Bottom + c.Margin.Bottom - _body.AutoScrollPosition.Y);
                    wantHeight = contentBottom + bottomMargin;
                }
                // The whole window, chrome included, stays within 90% of the working-area height.
                // Content beyond that scrolls.
                int maxHeight = (int)(wa.Height * 0.90) - hChrome;
                ClientSize = new Size(want, Math.Min(wantHeight + _bottom.Height, maxHeight));
                // Lays out again at the final client size, because the flexible text box and list
                // take their height from it.
                DoLayout();

                Rectangle anchor = Owner != null ? Owner.Bounds : wa;
                int x = anchor.Left + (anchor.Width - Width) / 2, y = anchor.Top + (anchor.Height - Height) / 2;
                // Clamps the centered position so the whole window stays inside the working area.
                // On left or top overflow, the Max wins.
                x = Math.Max(wa.Left, Math.Min(x, wa.Right - Width));
                y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - Height));
                // Manual positioning is required, otherwise CenterParent would override the
                // Location set here.
                StartPosition = FormStartPosition.Manual;
                Location = new Point(x, y);
            }
            catch { /* keep defaults */ }
        }

        /// <summary>
        /// Any mix of line endings becomes CRLF, which the multiline TextBox needs to show line
        /// breaks. Example: "a\rb\nc" becomes "a\r\nb\r\nc".
        /// </summary>
        private static string NormalizeNewLines(string s) => (s ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");

        private void Save()
        {
            // Converted to LF for storage. Trimming removes leading and trailing blank lines,
            // spaces and tabs, but leaves inner lines untouched.
            string text = (_txtText.Text ?? "").Replace("\r\n", "\n").Trim('\n', ' ', '\t');
            if (text.Length == 0) { MessageBox.Show(this, L.T("اكتب النص."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, L.MsgOptions); _txtText.Focus(); return; }

            List<string> ids = null;
            if (!_chkAll.Checked)
            {
                ids = new List<string>();
                // Index i lines up with _services because the list items were added in _services
                // order and the list is never re-sorted.
                for (int i = 0; i < _services.Count; i++) if (_lstServices.GetItemChecked(i)) ids.Add(_services[i].Id);
                // Keep any assignments that refer to a service that's no longer listed.
                if (_reply.ServiceIds != null) foreach (var id in _reply.ServiceIds) if (!_services.Any(x => x.Id == id) && !ids.Contains(id)) ids.Add(id);
                if (ids.Count == 0) { MessageBox.Show(this, L.T("اختر رقماً واحداً على الأقل، أو فعّل \"كل الأرقام\"."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, L.MsgOptions); return; }
            }

            string title = (_txtTitle.Text ?? "").Trim();
            if (title.Length == 0)
            {
                // default title = first line of the text, trimmed
                string first = text.Split('\n')[0].Trim();
                // Example: a 45-character first line becomes its first 30 characters followed by
                // "…". Lines of 30 characters or fewer are used whole.
                title = first.Length > 30 ? first.Substring(0, 30) + "…" : first;
            }
            _reply.Title = title;
            // The shortcut is always passed through CleanShortcut before storing, whatever was
            // typed.
            _reply.Shortcut = QuickReply.CleanShortcut(_txtShortcut.Text);
            _reply.Text = text;
            // Null means the reply is for all services, matching the unchecked list when "all" is
            // ticked.
            _reply.ServiceIds = ids;
            _reply.LocalOnly = _rdoLocal.Checked;
            Result = _reply;
            DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>
    /// Small modal picker: type to filter the service list, double-click / Enter to
    /// choose that service, Esc to cancel.
    /// </summary>
    public class QuickSearchForm : Form
    {
        public string SelectedServiceId { get; private set; }

        public QuickSearchForm(List<ServiceItem> services, Func<ServiceItem, string> describe)
        {
            _all = services;
            _describe = describe;
            Text = L.T("بحث سريع");
            RightToLeft = L.RightToLeft; RightToLeftLayout = L.Rtl;
            FormBorderStyle = FormBorderStyle.FixedToolWindow; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(440, 320);
            Font = new Font("Segoe UI", 11F);

            // KeyPreview lets the form handle arrows, Enter and Esc even while the filter box has
            // focus.
            KeyPreview = true;
            _txt.Dock = DockStyle.Top;
            _txt.TextChanged += (s, e) => Filter();
            _list.Dock = DockStyle.Fill; _list.IntegralHeight = false;
            _list.DoubleClick += (s, e) => Choose();
            Controls.Add(_list); Controls.Add(_txt);
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Down) { MoveSelection(1); e.Handled = true; }
                else if (e.KeyCode == Keys.Up) { MoveSelection(-1); e.Handled = true; }
                else if (e.KeyCode == Keys.Return) { Choose(); e.Handled = true; e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            };

            ThemeManager.ApplyToDialog(this, ThemeManager.Current);
            DpiHelper.ScaleForm(this);
            Filter();
            Shown += (s, e) => _txt.Focus();
        }

        private readonly List<ServiceItem> _all;
        private readonly Func<ServiceItem, string> _describe; // text appended to each item's name
        private readonly TextBox _txt = new TextBox();
        private readonly ListBox _list = new ListBox();
        private List<ServiceItem> _filtered = new List<ServiceItem>();

        private void Filter()
        {
            string q = _txt.Text.Trim();
            _filtered = _all.Where(x => q.Length == 0
                || (x.Name ?? "").IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                || (x.Url ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            _list.Items.Clear();
            foreach (var s in _filtered) _list.Items.Add(s.Name + _describe(s));
            // The first match is preselected, so Enter picks it straight away without using the
            // arrows.
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        }

        private void MoveSelection(int delta)
        {
            if (_list.Items.Count == 0) return;
            // Clamps the selection at both ends instead of wrapping around.
            int i = Math.Max(0, Math.Min(_list.Items.Count - 1, _list.SelectedIndex + delta));
            _list.SelectedIndex = i;
        }

        private void Choose()
        {
            int i = _list.SelectedIndex;
            // Returns without choosing when nothing is selected or the filter left no items.
            if (i < 0 || i >= _filtered.Count) return;
            SelectedServiceId = _filtered[i].Id;
            DialogResult = DialogResult.OK; Close();
        }
    }
}
