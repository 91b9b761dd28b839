/*
 * Lays out one caption-and-field row at a width its owner passes in. LayoutRow first widens a
 * combo box field to fit its items, then pins the field to the far edge and fits an optional pill
 * and pull button between caption and field. It wraps the caption in the space left and sets the
 * row height from the tallest part. Positions change only when LayoutRow is called, so it must run
 * again after Pill.Active, PullShown or the combo's items change. A click on the caption of a
 * checkbox row flips the checkbox.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TelmeTor.Services;

namespace TelmeTor.Controls
{
    /// <summary>
    /// A two-column settings row laid out by hand rather than by TableLayoutPanel.
    /// The control is always at the far edge and the caption explicitly sized.
    /// </summary>
    public class SettingsRow : Panel
    {
        public readonly Label Caption;
        public readonly Control Field;
        /// <summary>
        /// Shown, and given room, only while its Active flag is true; LayoutRow sets its visibility
        /// from that flag.
        /// </summary>
        public SharedPill Pill;
        public Button PullButton;
        public bool PullShown;
        /// <summary>
        /// Holds the combo's width from the first fit, so the field never ends up narrower than it
        /// started.
        /// </summary>
        private int _baseFieldWidth;

        public int MinRowHeight = 40;

        public SettingsRow(Label caption, Control field)
        {
            Caption = caption;
            Field = field;
            Margin = new Padding(0);
            Padding = new Padding(0);
            // With AutoSize off, the size that LayoutRow sets on the caption stays as set.
            caption.AutoSize = false;
            caption.Margin = new Padding(0);
            field.Margin = new Padding(0);
            Controls.Add(caption);
            Controls.Add(field);
            // Clicking a checkbox row's label toggles the checkbox, like native
            // settings UIs.
            if (field is CheckBox chk)
            {
                caption.Cursor = Cursors.Hand;
                caption.Click += (s, e) =>
                {
                    // Clicks on the caption of a disabled checkbox do nothing. Focus moves to the
                    // checkbox so the keyboard carries on from there.
                    if (chk.Enabled)
                    {
                        chk.Checked = !chk.Checked;
                        chk.Focus();
                    }
                };
            }
        }

        /// <summary>
        /// Example: width 500 and captionW 180 with no pill or pull button give cap = max(250, 320)
        /// = 320. With wanted 260 and a base width of 150, the width becomes 260; a wanted of 400
        /// is held to 320.
        /// </summary>
        private void FitComboWidth(int width)
        {
            ComboBox c = Field as ComboBox;
            if (c == null) return;
            if (_baseFieldWidth == 0) _baseFieldWidth = c.Width;

            int longest = 0;
            foreach (object item in c.Items)
                longest = Math.Max(longest, TextRenderer.MeasureText(c.GetItemText(item), c.Font).Width);
            // An editable combo may show text that isn't among its items, so that text is measured
            // too.
            if (c.DropDownStyle != ComboBoxStyle.DropDownList)
                longest = Math.Max(longest, TextRenderer.MeasureText(c.Text ?? "", c.Font).Width);

            int wanted = longest + TelmeTor.Services.DpiHelper.S(34);
            int captionW = TextRenderer.MeasureText(Caption.Text ?? "", Caption.Font).Width + TelmeTor.Services.DpiHelper.S(24);
            int pillW = Pill != null && Pill.Active ? Pill.Width + TelmeTor.Services.DpiHelper.S(20) : 0;
            int pullW = PullButton != null && PullShown ? PullButton.Width + TelmeTor.Services.DpiHelper.S(6) : 0;
            // The field keeps at least half the row, however long the caption is.
            int cap = Math.Max(width / 2, width - captionW - pillW - pullW);
            c.Width = Math.Max(_baseFieldWidth, Math.Min(wanted, Math.Max(_baseFieldWidth, cap)));
            // The drop-down keeps its own width, so a long option would clip even
            // with the box widened. Grow it to fit (bounded, so it stays neat).
            try { c.DropDownWidth = Math.Max(c.Width, Math.Min(wanted, TelmeTor.Services.DpiHelper.S(700))); }
            catch { }
        }

        /// <summary>Places the control at the trailing edge and sizes the caption
        /// to wrap, so a long label grows the row instead of running under the control.</summary>
        public void LayoutRow(int width)
        {
            // Must run before fx is computed, because fx depends on the field's final width.
            FitComboWidth(width);
            int gap = TelmeTor.Services.DpiHelper.S(12);
            int pad = TelmeTor.Services.DpiHelper.S(7);
            int fx = Math.Max(0, width - Field.Width);
            int captionBudget = fx - gap;
            if (Pill != null) Pill.Visible = Pill.Active;
            if (Pill != null && Pill.Active)
            {
                // The pill has to be fitted to its text before its width is subtracted from the
                // caption budget.
                Pill.FitToText();
                captionBudget = fx - gap - Pill.Width;
                captionBudget -= TelmeTor.Services.DpiHelper.S(8);
            }
            bool pull = PullButton != null && PullShown;
            if (pull) captionBudget -= PullButton.Width + TelmeTor.Services.DpiHelper.S(6);
            // The caption is never narrower than S(80), whatever the budget.
            int capW = Math.Max(TelmeTor.Services.DpiHelper.S(80), captionBudget);

            // Measures with word breaks at the caption width, so a long caption makes the row
            // taller instead of wider.
            Size text = TextRenderer.MeasureText(Caption.Text, Caption.Font,
                new Size(capW, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            int capH = text.Height + TelmeTor.Services.DpiHelper.S(2);

            // With the default MinRowHeight of 40, the content height is at least S(26), and then
            // S(7) of padding is added above and below.
            int rowH = Math.Max(Math.Max(capH, Field.Height), TelmeTor.Services.DpiHelper.S(MinRowHeight - 14)) + 2 * pad;
            Size = new Size(width, rowH);

            Caption.Size = new Size(capW, capH);
            Caption.Location = new Point(0, (rowH - capH) / 2);
            Field.Location = new Point(fx, (rowH - Field.Height) / 2);
            if (Pill != null && Pill.Active)
                Pill.Location = new Point(fx - gap - Pill.Width, (rowH - Pill.Height) / 2);
            if (pull)
            {
                // The pull button sits left of the pill with an S(6) gap, or left of the field
                // with an S(12) gap, and never past x 0.
                int pullX = (Pill != null && Pill.Active ? Pill.Left : fx)
                    - (Pill != null && Pill.Active ? TelmeTor.Services.DpiHelper.S(6) : TelmeTor.Services.DpiHelper.S(12)) - PullButton.Width;
                PullButton.Location = new Point(Math.Max(0, pullX), (rowH - PullButton.Height) / 2);
            }
        }
    }
}
