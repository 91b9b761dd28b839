using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    /// <summary>
    /// Themed popup anchored right under a help button: a borderless window
    /// attached to the control, closing when it loses activation, with no title
    /// bar. Content comes from <see cref="HelpTexts"/>.
    /// Only one popup exists at a time: opening another topic closes the current
    /// one first.
    /// </summary>
    public class HelpPopup : Form
    {
        private static HelpPopup _current;

        /// <summary>Shows the popup below the anchor control. Unknown topic ids
        /// (no entry in <see cref="HelpTexts"/>) show nothing, silently.</summary>
        public static void ShowFor(Control anchor, string topicKey)
        {
            var topic = HelpTexts.Get(topicKey);
            if (topic == null || anchor == null) return;

            // Only one popup is kept: a live previous one is closed before the new one is made.
            if (_current != null && !_current.IsDisposed) _current.Close();

            var popup = new HelpPopup(topic);
            _current = popup;

            // anchor geometry in screen coordinates, from the Windows API;
            // falls back to the cursor position (also where the API is missing, as under Mono)
            RECT rc = default(RECT);
            bool found;
            try { found = GetWindowRect(anchor.Handle, out rc); }
            catch (EntryPointNotFoundException) { found = false; }
            Rectangle anchorRect = found
                ? Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom)
                : new Rectangle(Cursor.Position, Size.Empty);

            // under the help button, flipped upward when it does not fit below
            var screen = Screen.FromControl(anchor).WorkingArea;
            // Right edges line up with the anchor; if the popup would run past the bottom of the
            // working area it opens above the anchor instead.
            var x = anchorRect.Right - popup.Width;
            var y = anchorRect.Bottom + DpiHelper.S(6);
            if (y + popup.Height > screen.Bottom)
                y = anchorRect.Top - popup.Height - DpiHelper.S(6);
            // Then it is clamped 4 px inside the working area on all sides. The bottom clamp wins
            // over the top clamp only when the popup is taller than the screen.
            x = Math.Max(screen.Left + 4, Math.Min(x, screen.Right - popup.Width - 4));
            y = Math.Max(screen.Top + 4, Math.Min(y, screen.Bottom - popup.Height - 4));
            popup.Location = new Point(x, y);

            popup.Show(anchor.FindForm());
        }

        private HelpPopup(HelpTopic topic)
        {
            var t = ThemeManager.Current;
            int formW = DpiHelper.S(460);
            // Body text wraps at 460 - 44 = 416 scaled px, leaving room for the frame, the card
            // padding and a possible vertical scrollbar.
            int flowW = formW - DpiHelper.S(44); // frame, padding and slack for the vertical scrollbar

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            KeyPreview = true;
            RightToLeft = L.RightToLeft;
            RightToLeftLayout = L.Rtl;
            Font = new Font("Segoe UI", 10f);
            // With 1 px form padding and the card filling the rest, this back color shows only as
            // a 1 px frame.
            BackColor = t.Indicator; // 1px frame color around the content panel
            Padding = new Padding(1);

            var card = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = t.DialogBack,
                Padding = new Padding(DpiHelper.S(16), DpiHelper.S(10), DpiHelper.S(16), DpiHelper.S(12))
            };
            Controls.Add(card);

            // scrollable content: width-wrapped labels are measured at their
            // final width
            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = t.DialogBack
            };
            var flow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = t.DialogBack,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            scroll.Controls.Add(flow);
            card.Controls.Add(scroll);

            // title bar: title and close button
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = DpiHelper.S(38),
                BackColor = t.DialogBack
            };
            var close = new Label
            {
                Text = "✕",
                Dock = DockStyle.Right,
                Width = DpiHelper.S(30),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand,
                ForeColor = t.DialogFore,
                Font = new Font("Segoe UI", 11f)
            };
            close.Click += (s, e) => Close();
            var title = new Label
            {
                Text = topic.Title,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = t.DialogFore,
                Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                AutoEllipsis = true
            };
            header.Controls.Add(title);
            header.Controls.Add(close);

            var separator = new Panel
            {
                Dock = DockStyle.Top,
                Height = 1,
                BackColor = Color.FromArgb(70, t.DialogFore)
            };
            // The separator is added before the header so, with Top docking, the header is at the
            // top and the separator sits beneath it.
            card.Controls.Add(separator);
            card.Controls.Add(header);

            BuildBody(flow, topic.Body ?? "", flowW, t);
            flow.PerformLayout();

            // height: measured content + header + frame + padding, capped at
            // 520 design units — longer content scrolls
            int contentH = flow.PreferredSize.Height;
            // Chrome is the header, the 1 px separator, card and frame padding and 6 px slack. The
            // form is never taller than 520 scaled px; longer content scrolls inside.
            int chrome = header.Height + 1 + card.Padding.Vertical + Padding.Vertical + DpiHelper.S(6);
            int formH = Math.Min(DpiHelper.S(520), contentH + chrome);
            ClientSize = new Size(formW, formH);

            // closing behaviors: focus leaves → close, Esc closes,
            // opening another topic closes this one
            Deactivate += (s, e) => Close();
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // Only the popup that is still current clears the static slot, so a closing older
            // popup cannot clear a newer one.
            FormClosed += (s, e) => { if (_current == this) _current = null; };
        }

        // Body format: ## section, - bullet, ! warning,
        // 1. numbered step, empty line = paragraph gap, the rest = paragraph.
        private static void BuildBody(FlowLayoutPanel flow, string body, int width, Theme t)
        {
            var warn = t.IsDark ? Color.FromArgb(253, 224, 138) : Color.FromArgb(146, 64, 14);
            var section = t.IsDark ? Color.FromArgb(147, 197, 253) : Color.FromArgb(29, 78, 216);
            bool first = true;

            foreach (var line in body.Replace("\r", "").Split('\n'))
            {
                var raw = line.TrimEnd();
                // An empty or whitespace-only line becomes a 6 px spacer.
                if (raw.Length == 0)
                {
                    // paragraph gap: a spacer control (not a blank label)
                    flow.Controls.Add(new Panel
                    {
                        Width = width,
                        Height = DpiHelper.S(6),
                        Margin = Padding.Empty,
                        BackColor = t.DialogBack
                    });
                    continue;
                }

                var label = new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(width, 0), // wrap-measure at final width
                    ForeColor = t.DialogFore,
                    BackColor = t.DialogBack,
                    Margin = new Padding(0, 0, 0, DpiHelper.S(4))
                };

                if (raw.StartsWith("## "))
                {
                    label.Text = raw.Substring(3);
                    label.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
                    label.ForeColor = section;
                    // A section heading gets extra space above it unless it is the first item in
                    // the body.
                    label.Margin = new Padding(0, first ? 0 : DpiHelper.S(8), 0, DpiHelper.S(4));
                }
                else if (raw.StartsWith("! "))
                {
                    label.Text = "⚠ " + raw.Substring(2);
                    label.ForeColor = warn;
                    label.Margin = new Padding(0, DpiHelper.S(6), 0, DpiHelper.S(4));
                }
                else if (raw.StartsWith("- "))
                {
                    label.Text = "•  " + raw.Substring(2);
                    label.Margin = new Padding(DpiHelper.S(10), 0, 0, DpiHelper.S(3));
                    // Indented items shrink their wrap width by the indent so they stay inside the
                    // body width.
                    label.MaximumSize = new Size(width - DpiHelper.S(10), 0);
                }
                else if (raw.Length > 2 && char.IsDigit(raw[0]) && raw[1] == '.')
                {
                    label.Text = raw;
                    label.Margin = new Padding(DpiHelper.S(10), 0, 0, DpiHelper.S(3));
                    label.MaximumSize = new Size(width - DpiHelper.S(10), 0);
                }
                else
                {
                    label.Text = raw;
                }

                flow.Controls.Add(label);
                first = false;
            }
        }

        // --- anchor rectangle (screen coordinates) ---

        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    }
}
