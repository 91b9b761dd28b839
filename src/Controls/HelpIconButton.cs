/*
 * Draws a small round help button showing a "?" mark and, when clicked, passes its topic string to
 * HelpPopup.ShowFor. The mouse enter and leave handlers flip a hover flag and repaint, and OnPaint
 * uses that flag to pick the theme colors for the circle and the mark. The tooltip is owned by the
 * button and released in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TelmeTor.Forms;
using TelmeTor.Services;

namespace TelmeTor.Controls
{
    /// <summary>
    /// زرّ «؟» مُشترَك لكل النوافذ: يرسم أيقونة بالخطوط دائماً (لا إيموجي يختفي
    /// في بعض الأجهزة) ويفتح شاشة طريقة الاستخدام الجذّابة عند الضغط.
    /// </summary>
    public class HelpIconButton : Control
    {
        /// <summary>
        /// Set once in the constructor and passed unchanged to HelpPopup.ShowFor on every click.
        /// </summary>
        private readonly string _topic;
        private readonly ToolTip _tip = new ToolTip();
        /// <summary>
        /// Written only by the enter and leave handlers, each of which calls Invalidate so OnPaint
        /// redraws with the matching colors.
        /// </summary>
        private bool _hover;

        public HelpIconButton(string topic)
        {
            _topic = topic;
            Size = new Size(24, 24);
            Cursor = Cursors.Hand;
            TabStop = false;
            AccessibleName = L.T("طريقة الاستخدام");
            // The whole face is drawn in OnPaint with double buffering, so there is no separate
            // background pass, and ResizeRedraw repaints everything when the size changes.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            _tip.SetToolTip(this, L.T("طريقة الاستخدام"));
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            HelpPopup.ShowFor(this, _topic);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme t = ThemeManager.Current;
            Graphics g = e.Graphics;
            // Clearing with the parent's back color makes the corners outside the circle blend in;
            // DialogBack is used only while there is no parent.
            g.Clear(Parent != null ? Parent.BackColor : t.DialogBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Inset by one pixel and shrunk by three so the outline stays inside the control: at
            // 24x24 the ellipse spans from 1 to 22.
            Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
            Color fill = _hover ? t.Indicator : t.ButtonBack;
            Color mark = _hover ? Color.White : t.DialogFore;
            using (SolidBrush b = new SolidBrush(fill))
                g.FillEllipse(b, r);
            using (Pen p = new Pen(Color.FromArgb(90, t.DialogFore)))
                g.DrawEllipse(p, r);

            // At the default height of 24 the size is 24 * 0.42 = 10.08 px; the 7 px floor applies
            // only below about 16.7 px of height.
            float fs = Math.Max(7f, Height * 0.42f);
            using (Font f = new Font("Segoe UI", fs, FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            using (SolidBrush b = new SolidBrush(mark))
                g.DrawString("?", f, b, new RectangleF(0, 0, Width - 1, Height - 1), sf);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
