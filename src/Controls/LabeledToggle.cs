using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TelmeTor.Services;

namespace TelmeTor.Controls
{
    /// <summary>
    /// A ToggleCheckBox with its caption in the same control, so the whole row
    /// (label AND switch) is one hit target and one mirrored surface. A separate
    /// Label beside a custom-painted control can't be mirrored reliably in a
    /// mirrored window — this keeps them together. On an RTL form (and a mirrored
    /// host) the switch moves to the right edge with the caption to its left.
    /// </summary>
    public class LabeledToggle : ToggleCheckBox
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        private bool Mirrored()
        {
            // This reports true only when the window has the WS_EX_LAYOUTRTL extended style
            // (0x400000), where GDI already mirrors drawing.
            try { return IsHandleCreated && (GetWindowLong(Handle, -20) & 0x400000) != 0; }
            catch { return false; }
        }

        public LabeledToggle()
        {
            AutoSize = false;
            UseMnemonic = false;
        }

        private int SwitchW { get { return DpiHelper.S(40); } }
        private int SwitchH { get { return DpiHelper.S(22); } }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size txt = TextRenderer.MeasureText(Text ?? "", Font,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            return new Size(SwitchW + DpiHelper.S(8) + txt.Width + DpiHelper.S(4),
                Math.Max(SwitchH + DpiHelper.S(4), txt.Height + DpiHelper.S(4)));
        }

        /// <summary>
        /// The control always sizes itself to its text, since AutoSize is off.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Size = GetPreferredSize(Size.Empty); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Size = GetPreferredSize(Size.Empty); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color back = Parent != null ? Parent.BackColor : BackColor;
            // The background is cleared to the parent's colour so the rounded track corners blend
            // into the surrounding panel.
            g.Clear(back);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            bool rtl = RightToLeft == RightToLeft.Yes;
            // The switch is moved by hand only when the layout is RTL and the window is not
            // mirrored. Otherwise the system mirroring would flip it a second time.
            bool flip = rtl && !Mirrored();

            int sw = SwitchW, sh = SwitchH;
            RectangleF track = new RectangleF(flip ? Width - sw - 1 : 1, (Height - sh) / 2f, sw, sh);
            DrawSwitch(g, track, back);

            Rectangle textArea = flip
                ? new Rectangle(0, 0, Width - sw - DpiHelper.S(8), Height)
                : new Rectangle(sw + DpiHelper.S(8), 0, Width - sw - DpiHelper.S(8), Height);
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            if (rtl) flags |= TextFormatFlags.RightToLeft;
            if (flip) flags |= TextFormatFlags.Right;
            TextRenderer.DrawText(g, Text ?? "", Font, textArea,
                Enabled ? ForeColor : TelmeTor.Services.ThemeManager.MixColors(ForeColor, back, 0.45f), flags);

            if (Focused && ShowFocusCues)
            {
                using (Pen p = new Pen(TelmeTor.Services.ThemeManager.MixColors(OnColor, back, 0.3f)) { DashStyle = DashStyle.Dot })
                    g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
