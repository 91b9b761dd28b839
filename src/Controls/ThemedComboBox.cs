/*
 * Paints a flat chevron, a border and, when disabled, the item text over a standard ComboBox after
 * each native paint. WndProc passes every message to the base and calls PaintOverlay after
 * WM_PAINT; the overlay draws straight onto the window with Graphics.FromHwnd. Hover, focus and
 * enabled changes only Invalidate, so the next WM_PAINT redraws the overlay in the new state. The
 * colour fields are read at paint time, so changing them shows on the next repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TelmeTor.Controls
{
    /// <summary>
    /// ComboBox that honours the dark theme. Native combo boxes keep ownerdraw
    /// scrolling arrow buttons in some renderers/window modes. We keep the native
    /// control handling keyboard/list behaviour, then paint our own flat arrow on
    /// top of that native button area.
    /// </summary>
    public class ThemedComboBox : ComboBox
    {
        public Color BorderColor = Color.FromArgb(71, 85, 105);
        public Color FocusColor = Color.FromArgb(59, 130, 246);
        public Color ArrowColor = Color.FromArgb(203, 213, 225);

        /// <summary>
        /// Tracks whether the mouse is over the control; the arrow and border colours read it.
        /// </summary>
        private bool _hover;

        public ThemedComboBox()
        {
            FlatStyle = FlatStyle.Flat;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void WndProc(ref Message m)
        {
            // WM_PAINT: let the base draw, then repaint the button area ourselves.
            base.WndProc(ref m);
            // Drawing after the base call means the native paint can't cover the overlay.
            if (m.Msg == 15) PaintOverlay();
        }

        private void PaintOverlay()
        {
            // Without a handle or with an empty size there is nothing to draw on.
            if (!IsHandleCreated || Width <= 0 || Height <= 0) return;
            try
            {
                using (Graphics g = Graphics.FromHwnd(Handle))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;

                    // A disabled box uses a background mixed from its own and its parent's
                    // BackColor.
                    Color back = Enabled ? BackColor : TelmeTor.Services.ThemeManager.MixColors(BackColor, Parent != null ? Parent.BackColor : BackColor, 0.5f);
                    // The button strip is on the left for RTL and on the right otherwise. It is
                    // inset by one pixel so the border line stays free.
                    int btnW = SystemInformation.VerticalScrollBarWidth + TelmeTor.Services.DpiHelper.S(2);
                    bool rtl = RightToLeft == RightToLeft.Yes;
                    Rectangle btn = rtl
                        ? new Rectangle(1, 1, btnW, Height - 2)
                        : new Rectangle(Width - btnW - 1, 1, btnW, Height - 2);

                    // Filling the strip covers the native arrow before the chevron is drawn.
                    using (var bgBrush = new SolidBrush(back))
                        g.FillRectangle(bgBrush, btn);

                    // A disabled box has its whole interior repainted and its text drawn again in
                    // a muted colour.
                    if (!Enabled)
                    {
                        Rectangle textRect = new Rectangle(1, 1, Width - 2, Height - 2);
                        using (var bgBrush = new SolidBrush(back))
                            g.FillRectangle(bgBrush, textRect);

                        Rectangle textArea = rtl
                            ? new Rectangle(btnW + TelmeTor.Services.DpiHelper.S(2), 0, Width - btnW - TelmeTor.Services.DpiHelper.S(8), Height)
                            : new Rectangle(TelmeTor.Services.DpiHelper.S(5), 0, Width - btnW - TelmeTor.Services.DpiHelper.S(8), Height);
                        TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                        if (rtl) flags |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
                        // Shows the selected item's text, or the box's Text when nothing is
                        // selected.
                        string itemText = SelectedIndex >= 0 ? GetItemText(SelectedItem) : (Text ?? "");
                        TextRenderer.DrawText(g, itemText, Font, textArea, TelmeTor.Services.ThemeManager.MixColors(ForeColor, back, 0.40f), flags);
                    }

                    // Chevron (down arrow)
                    float cx = btn.X + btn.Width / 2f;
                    // The chevron is a V that is 2s wide and s tall, centred in the button strip.
                    float cy = Height / 2f;
                    float s = TelmeTor.Services.DpiHelper.S(4);
                    // Pen colour: FocusColor while hovered or focused, ArrowColor otherwise, and a
                    // mix with the background when disabled. The width is at least 1.5.
                    using (Pen pen = new Pen(
                        Enabled
                            ? ((_hover || Focused) ? FocusColor : ArrowColor)
                            : TelmeTor.Services.ThemeManager.MixColors(ArrowColor, back, 0.55f),
                        Math.Max(1.5f, TelmeTor.Services.DpiHelper.Factor * 1.6f)))
                    {
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;
                        pen.LineJoin = LineJoin.Round;
                        g.DrawLines(pen, new PointF[]
                        {
                            new PointF(cx - s,     cy - s / 2),
                            new PointF(cx,         cy + s / 2),
                            new PointF(cx + s,     cy - s / 2)
                        });
                    }

                    // Anti-aliasing is turned off so the one-pixel rectangles stay sharp.
                    g.SmoothingMode = SmoothingMode.None;

                    // The border colour is chosen in this order: disabled, then focused or dropped
                    // down, then hovered, then the plain BorderColor.
                    Color border = !Enabled
                        ? TelmeTor.Services.ThemeManager.MixColors(BorderColor, back, 0.5f)
                        : (Focused || DroppedDown) ? FocusColor
                            : _hover ? TelmeTor.Services.ThemeManager.MixColors(BorderColor, FocusColor, 0.5f)
                                     : BorderColor;
                    using (Pen p = new Pen(border, 1))
                        g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);

                    // Inner edge highlight when focused
                    if (Focused || DroppedDown)
                    {
                        // A second ring inside the border makes the focused edge two pixels thick.
                        using (Pen p = new Pen(border, 1))
                            g.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
                    }
                    else
                    {
                        // Clear inner stroke once unfocused
                        using (Pen p = new Pen(back, 1))
                            g.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
                    }
                }
            }
            catch { }
        }
    }
}
