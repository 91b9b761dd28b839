using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TelmeTor.Services;

namespace TelmeTor.Controls
{
    /// <summary>
    /// A card with round corners and a border on the settings pages; it lays its rows out top-down
    /// and grows with them.
    /// </summary>
    public class SettingsCard : FlowLayoutPanel
    {
        public Color CardBack = SettingsPalette.CardBack(ThemeManager.Current);
        public Color BorderColor = SettingsPalette.CardBorder(ThemeManager.Current);

        public SettingsCard()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(DpiHelper.S(16), DpiHelper.S(12), DpiHelper.S(16), DpiHelper.S(12));
            Margin = new Padding(0, 0, 0, DpiHelper.S(12));
            BackColor = CardBack;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            PaintCard(e.Graphics, this, CardBack, BorderColor);
        }

        /// <summary>Paints a control as a card: round corners, a fill and a border.</summary>
        internal static void PaintCard(Graphics g, Control c, Color cardBack, Color borderColor)
        {
            g.Clear(c.Parent != null ? c.Parent.BackColor : c.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = SettingsPalette.Rounded(
                new RectangleF(0.5f, 0.5f, c.Width - 1.5f, c.Height - 1.5f), DpiHelper.S(10)))
            {
                using (var fill = new SolidBrush(cardBack))
                    g.FillPath(fill, path);
                using (var pen = new Pen(borderColor))
                    g.DrawPath(pen, path);
            }
        }
    }
}
