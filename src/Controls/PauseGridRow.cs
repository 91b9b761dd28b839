/*
 * Builds one row of the pause/wake grid, either a header of title labels or a data row of a name
 * label, two toggles, three numeric fields and a hidden reset button, and places every child by
 * computed coordinates. LayoutCells runs on resize and on handle creation; it gives the name
 * column whatever width the fixed columns leave and sends each cell through Place, which mirrors
 * the x position when Flip asks the row to flip itself. OnPaint then draws the optional icon and a
 * vertical divider at the x that LayoutCells stored in _lineX. The file also holds a label that
 * draws its own ellipsized text and a time-of-day picker built on DomainUpDown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TelmeTor.Services;

namespace TelmeTor.Controls
{
    /// <summary>
    /// One row of the pause/wake grid. The grid is built with absolute
    /// coordinates on purpose: nested TableLayoutPanels are impossible to mirror
    /// predictably, while placed controls stay exactly where they are put.
    /// On an RTL form the row flips itself and keeps the same look mirrored.
    /// </summary>
    public class PauseGridRow : Panel
    {
        public string ServiceId;
        /// <summary>
        /// True only for rows made by the titles constructor; it chooses which children LayoutCells
        /// places and stops the icon from being drawn.
        /// </summary>
        public readonly bool IsHeader;
        public Label NameLabel;
        public ToggleCheckBox Pause, Wake;
        public NumericUpDown After, Every, For;
        public Button Reset;
        /// <summary>
        /// Set only on header rows and null on data rows, which is why the LayoutCells guard checks
        /// it per row kind.
        /// </summary>
        public Label[] Titles;
        public System.Drawing.Image IconImage;
        private int _nameW;

        public Color LineColor = Color.FromArgb(226, 232, 240);
        /// <summary>
        /// A value of -1 means no divider has been laid out yet, so OnPaint skips it. The value is
        /// kept in unflipped coordinates and mirrored at paint time.
        /// </summary>
        private int _lineX = -1;

        /// <summary>
        /// Returns false for any row that is not RightToLeft. Otherwise it returns true unless the
        /// window style read with GetWindowLong(Handle, -20) has the 0x400000 bit, in which case
        /// coordinates are left as they are.
        /// </summary>
        private bool Flip()
        {
            if (RightToLeft != RightToLeft.Yes) return false;
            // The style can't be read before a handle exists, so flipping is assumed;
            // OnHandleCreated lays the row out again once the real answer is known.
            if (!IsHandleCreated) return true;
            try { return (GetWindowLong(Handle, -20) & 0x400000) == 0; }
            catch { return true; }
        }
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        /// <summary>
        /// Maps a leading-edge x to its mirror when flipping. With Width 600, x 10 and width 26 it
        /// gives 564, so the cell's far edge sits 10 pixels from the right.
        /// </summary>
        private int X(int x, int width) { return Flip() ? Width - x - width : x; }

        /// <summary>
        /// The Flip result can change once the handle exists, so the cells and divider are placed
        /// again here.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            LayoutCells();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // The icon takes the leading strip that LayoutCells leaves free by starting the name
            // label at the S(34) offset.
            if (!IsHeader && IconImage != null)
            {
                int sz = DpiHelper.S(26);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(IconImage, new Rectangle(X(DpiHelper.S(2), sz), (Height - sz) / 2, sz, sz));
            }
            if (_lineX >= 0)
            {
                using (Pen pen = new Pen(LineColor, 1))
                {
                    int x = X(_lineX, 1);
                    g.DrawLine(pen, x, 0, x, Height);
                }
            }
        }

        /// <summary>
        /// Six widths, one per cell after the name: Pause, After, Wake, Every, For and Reset on
        /// data rows. A new array is returned on each call.
        /// </summary>
        private static int[] ColWidths()
        {
            return new[] {
                DpiHelper.S(76), DpiHelper.S(84), DpiHelper.S(76), DpiHelper.S(84),
                DpiHelper.S(84), DpiHelper.S(34)};
        }

        public PauseGridRow(string serviceId, string name)
        {
            ServiceId = serviceId;
            Margin = Padding.Empty;
            Height = DpiHelper.S(44);

            NameLabel = new EllipsisLabel { Text = name };
            Pause = new ToggleCheckBox();
            Wake = new ToggleCheckBox();
            // The Minimum and Maximum here bound the values a user can enter in each of the three
            // fields.
            After = new NumericUpDown { Minimum = 5, Maximum = 480, TextAlign = HorizontalAlignment.Center };
            Every = new NumericUpDown { Minimum = 10, Maximum = 1440, TextAlign = HorizontalAlignment.Center };
            For = new NumericUpDown { Minimum = 1, Maximum = 30, TextAlign = HorizontalAlignment.Center };
            // Reset starts hidden and out of the tab order; it is still placed with every layout.
            Reset = new Button { Text = "↺", FlatStyle = FlatStyle.Flat, TabStop = false,
                Cursor = Cursors.Hand, Visible = false, Font = new Font("Segoe UI", 11) };
            Reset.FlatAppearance.BorderSize = 0;

            // The order of these controls matches the cells array in LayoutCells, though placement
            // there doesn't depend on this order.
            Controls.AddRange(new Control[] { NameLabel, Pause, After, Wake, Every, For, Reset });
            // ResizeRedraw makes the icon and divider repaint at their new positions after a size
            // change.
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// The first title is left-aligned over the name column and the rest are centred. Title i
        /// lines up with data cell i, and titles after the seventh are never placed.
        /// </summary>
        public PauseGridRow(string[] titles)
        {
            IsHeader = true;
            Margin = Padding.Empty;
            Height = DpiHelper.S(44);
            Titles = new Label[titles.Length];
            for (int i = 0; i < titles.Length; i++)
            {
                Titles[i] = new Label
                {
                    Text = titles[i], AutoSize = false, UseMnemonic = false,
                    Font = new Font("Segoe UI", 9), TextAlign = i == 0 ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter
                };
            }
            Controls.AddRange(Titles);
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
        {
            // Sizes are owned by the parent; honouring per-DPI scaling again double-scales.
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutCells();
        }

        public void LayoutCells()
        {
            // Each constructor sets Height before its children exist, which raises OnResize. This
            // guard makes those early calls return until the last child has been created.
            if (IsHeader ? (Titles == null || Titles.Length == 0 || Titles[Titles.Length - 1] == null)
                         : Reset == null) return;
            int h = Height;
            int gap = DpiHelper.S(6);
            int[] cols = ColWidths();
            int used = 0;
            // Sums all six columns plus one gap after each of them.
            foreach (int c in cols) used += c + gap;
            int big = DpiHelper.S(20);
            // Subtracting big - gap accounts for the wider gap after the second column, so the
            // last column ends exactly at Width. Example with gap 6, big 20, columns summing to
            // 438 and Width 700: used is 474 and nameW is 212.
            int nameW = Math.Max(DpiHelper.S(80), Width - used - (big - gap));
            _nameW = nameW;

            Control[] cells = IsHeader ? Titles
                : new Control[] { NameLabel, Pause, After, Wake, Every, For, Reset };
            if (cells.Length == 0) return;
            int small = DpiHelper.S(34);
            // The name cell starts after the icon strip and is never narrower than S(40).
            Place(cells[0], small, Math.Max(DpiHelper.S(40), nameW - small), h);
            int x = nameW + gap;
            for (int i = 0; i < cols.Length && i + 1 < cells.Length; i++)
            {
                Place(cells[i + 1], x, cols[i], h);
                // After the second column (After on data rows) the wider big gap is used, and the
                // divider goes at its middle, between After and Wake.
                x += cols[i] + (i == 1 ? big : gap);
                if (i == 1) _lineX = x - big / 2;
            }
            Invalidate();
        }

        /// <summary>
        /// The x position is mirrored with the cell's own width before centring, so centred
        /// controls stay centred in the mirrored cell.
        /// </summary>
        private void Place(Control c, int x, int width, int h)
        {
            x = X(x, width);
            PlaceAt(c, x, width, h);
        }

        /// <summary>
        /// Toggles get a fixed size centred in the cell, numeric fields keep their own height and
        /// take the cell width, and buttons become a centred square. Anything else, including every
        /// header title, fills the full cell height from the top.
        /// </summary>
        private static void PlaceAt(Control c, int x, int width, int h)
        {
            if (c is ToggleCheckBox)
            {
                Size ts = new Size(DpiHelper.S(44), DpiHelper.S(24));
                c.Bounds = new Rectangle(x + (width - ts.Width) / 2, (h - ts.Height) / 2, ts.Width, ts.Height);
            }
            else if (c is NumericUpDown)
            {
                c.Width = width;
                c.Location = new Point(x, (h - c.Height) / 2);
            }
            else if (c is Button)
            {
                int size = DpiHelper.S(30);
                c.Bounds = new Rectangle(x + (width - size) / 2, (h - size) / 2, size, size);
            }
            else
            {
                c.Bounds = new Rectangle(x, 0, width, h);
            }
        }
    }

    /// <summary>
    /// Draws its text itself on one line with an end ellipsis. It right-aligns the text and uses
    /// right-to-left reading order on RTL forms, and uses GrayText when disabled.
    /// </summary>
    public class EllipsisLabel : Label
    {
        public EllipsisLabel()
        {
            UseMnemonic = false;
            AutoSize = false;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            if (RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(e.Graphics, Text ?? "", Font, ClientRectangle,
                Enabled ? ForeColor : SystemColors.GrayText, flags);
        }
    }

    /// <summary>
    /// Time-of-day picker in five-minute steps. A typed time off that grid is
    /// added to the list in sorted order.
    /// </summary>
    public class TimeUpDown : DomainUpDown
    {
        /// <summary>
        /// Set while Minutes changes the selection, so the SelectedItemChanged handler doesn't
        /// raise ValueChanged for changes made in code.
        /// </summary>
        private bool _setting;
        // The time last chosen; text that can't be read when leaving the field falls back to it.
        private int _chosen;
        public event EventHandler ValueChanged;

        public TimeUpDown()
        {
            // Wrap lets the up-arrow step from 23:55 back to 00:00.
            Wrap = true;
            TextAlign = HorizontalAlignment.Center;
            // Adds 288 entries, from 00:00 to 23:55.
            for (int m = 0; m < 24 * 60; m += 5) Items.Add(Format(m));
            // Only a selection that wasn't typed updates _chosen. ValueChanged fires unless
            // Minutes is doing the change.
            SelectedItemChanged += (s, e) => { if (!UserEdit) _chosen = Parse(Text, _chosen); if (!_setting && ValueChanged != null) ValueChanged(this, EventArgs.Empty); };
        }

        private static string Format(int minutes)
        {
            // Zero-padding (65 gives "01:05") makes ordinal string order match time order, which
            // the sorted insert in Minutes depends on.
            return (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
        }

        /// <summary>
        /// "7:30" gives 450 and "9" gives 540. Empty text, "24:00" and any other unreadable text
        /// return the fallback.
        /// </summary>
        public static int Parse(string text, int fallback)
        {
            DateTime dt;
            if (DateTime.TryParseExact((text ?? "").Trim(), new[] { "HH:mm", "H:mm", "HH", "%H" },
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                return dt.Hour * 60 + dt.Minute;
            return fallback;
        }

        public int Minutes
        {
            // Text that can't be read counts as 0 until validation puts a real time back.
            get { return Parse(Text, 0); }
            set
            {
                // The value is clamped to 0..1439, so 2000 becomes "23:59", which is then added to
                // the list.
                string text = Format(_chosen = Math.Max(0, Math.Min(value, 24 * 60 - 1)));
                int i = Items.IndexOf(text);
                if (i < 0)
                {
                    // Keep the list sorted when adding a time off the five-minute grid.
                    int insertAt = 0;
                    while (insertAt < Items.Count && string.CompareOrdinal((string)Items[insertAt], text) < 0) insertAt++;
                    // For example, "07:32" goes between "07:30" and "07:35". Inserted times stay
                    // in the list from then on.
                    Items.Insert(insertAt, text);
                    i = insertAt;
                }
                _setting = true;
                try { SelectedIndex = i; }
                finally { _setting = false; }
            }
        }

        public DateTime Value
        {
            get { return DateTime.Today.AddMinutes(Minutes); }
            // Seconds and the date part are dropped.
            set { Minutes = value.Hour * 60 + value.Minute; }
        }

        protected override void OnValidating(System.ComponentModel.CancelEventArgs e)
        {
            int before = SelectedIndex;
            // Unreadable typed text snaps back to the last chosen time. Minutes suppresses the
            // event, so ValueChanged is raised here only when the selected index changed.
            Minutes = Parse(Text, _chosen);
            if (SelectedIndex != before && ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            base.OnValidating(e);
        }
    }
}
