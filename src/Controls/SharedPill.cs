using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TelmeTor.Services;

namespace TelmeTor.Controls
{
    /// <summary>
    /// The badge beside a setting that tells whether it is shared with the team or kept on this
    /// device. A pill never set shows "shared", as the legend's sample.
    /// </summary>
    public class SharedPill : Control
    {
        public string Item;
        public bool Active;
        public Color PillBack = SettingsPalette.PillBack(ThemeManager.Current);
        public Color PillFore = SettingsPalette.PillFore(ThemeManager.Current);
        private bool _shared = true;

        public SharedPill()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            Text = Caption();
        }

        public bool Shared { get { return _shared; } }

        public void SetShared(bool shared)
        {
            _shared = shared;
            Text = Caption();
            FitToText();
            Invalidate();
        }

        private string Caption()
        {
            return _shared ? "🔗 " + L.T("مشترك مع الفريق") : "🖥 " + L.T("خاص بهذا الجهاز");
        }

        public void FitToText()
        {
            Size sz = TextRenderer.MeasureText(Text ?? "", Font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            Size = new Size(sz.Width + DpiHelper.S(16), sz.Height + DpiHelper.S(6));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A pill kept on this device is drawn faded, so the shared ones stand out.
            Color back = _shared ? PillBack : ThemeManager.MixColors(PillBack, Parent != null ? Parent.BackColor : BackColor, 0.6f);
            Color fore = _shared ? PillFore : ThemeManager.MixColors(PillFore, back, 0.35f);
            using (GraphicsPath path = SettingsPalette.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), (Height - 1) / 2f))
            using (var b = new SolidBrush(back)) g.FillPath(b, path);
            TextFormatFlags fl = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
            if (L.Rtl) fl |= TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, fore, fl);
        }
    }
}
