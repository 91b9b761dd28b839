/*
 * Paints a brand lockup: the app icon as a square on the left, a bold name line, and under it a
 * tag line with its letters spread out to match the name's width. Metrics derives every size from
 * the content height. Both PreferredWidthFor and OnPaint call it, so the width the control asks
 * for matches what it paints. With AutoWidth on, each size or padding change resets Width from
 * Height. Colours follow DarkOverride when it is set and the current theme otherwise.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TelmeTor.Services;

namespace TelmeTor.Controls {
    public class BrandMark : Control {
        public const string NameText = "TelmeTor";
        public const string TagText = "ALL MESSENGERS IN ONE";
        public static readonly Color BlueLight = Color.FromArgb(0x33, 0x66, 0x99);
        public static readonly Color BlueDark = Color.FromArgb(0x7A, 0xA7, 0xD6);
        public static readonly Color Orange = Color.FromArgb(0xFF, 0x99, 0x00);

        /// <summary>
        /// Bitmap copy of the app icon, made once in the constructor and disposed in Dispose. When
        /// no icon could be made it is null, and OnPaint leaves the icon square empty.
        /// </summary>
        private Bitmap _icon;
        public bool CenterContent { get; set; }
        public bool AutoWidth { get; set; } = true;
        /// <summary>
        /// When set, this chooses light or dark colours in place of ThemeManager.Current;
        /// ApplyTheme sets it.
        /// </summary>
        public bool? DarkOverride { get; set; }
        /// <summary>
        /// Blocks OnSizeChanged from running again while it assigns Width, because that assignment
        /// raises the event once more.
        /// </summary>
        private bool _adjusting;

        public BrandMark() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            AccessibleName = "TelmeTor — All messengers in one";
            // Tries the icon sizes from largest to smallest and keeps the first bitmap that comes
            // back large enough. If AppIconProvider.Icon is null, every pass leaves _icon
            // unchanged.
            foreach (int sz in new[] { 256, 128, 64, 48, 32 }) {
                Bitmap tried = _icon;
                try {
                    if (AppIconProvider.Icon != null) using (var ico = new Icon(AppIconProvider.Icon, sz, sz)) _icon = ico.ToBitmap();
                } catch { _icon = null; }
                // Disposes the previous attempt once it has been replaced, including when a failed
                // attempt set _icon to null.
                if (tried != null && tried != _icon) tried.Dispose();
                // Math.Min(sz, 32) is 32 for every size tried, so the loop stops at the first
                // bitmap at least 32 pixels wide. A smaller bitmap is replaced and disposed on the
                // next pass.
                if (_icon != null && _icon.Width >= Math.Min(sz, 32)) break;
            }
            Size = new Size(220, 56);
        }

        public void ApplyTheme(Theme t) { DarkOverride = (t != null && t.IsDark); Invalidate(); }
        private bool IsDark => DarkOverride ?? (ThemeManager.Current != null && ThemeManager.Current.IsDark);

        private void Metrics(Graphics g, int h, out int icon, out int gap, out Font nameFont, out Font tagFont, out SizeF nameSize, out float tagNatural, out float textW) {
            // All sizes scale with the content height. For h = 56: icon 56, gap round(8.96) = 9,
            // name font 28 px and tag font 7.56 px.
            icon = h; gap = Math.Max(2, (int)Math.Round(h * 0.16));
            // New fonts are created on every call, and the caller owns them and must dispose both.
            nameFont = new Font("Segoe UI", Math.Max(6f, h * 0.50f), FontStyle.Bold, GraphicsUnit.Pixel);
            tagFont = new Font("Segoe UI", Math.Max(4f, h * 0.135f), FontStyle.Bold, GraphicsUnit.Pixel);
            nameSize = g.MeasureString(NameText, nameFont, PointF.Empty, StringFormat.GenericTypographic);
            // The tag's natural width is the sum of its per-character widths, the same widths
            // OnPaint uses to place each letter.
            tagNatural = 0f; foreach (float w in CharWidths(g, tagFont)) tagNatural += w;
            textW = Math.Max(nameSize.Width, tagNatural);
        }
        private static float[] CharWidths(Graphics g, Font f) {
            var fmt = StringFormat.GenericTypographic;
            // With GenericTypographic a lone space measures as nearly nothing, so its width is
            // taken as the difference between "a a" and "aa".
            float spaceW = g.MeasureString("a a", f, PointF.Empty, fmt).Width - g.MeasureString("aa", f, PointF.Empty, fmt).Width;
            float[] w = new float[TagText.Length];
            for (int i = 0; i < w.Length; i++) w[i] = TagText[i] == ' ' ? spaceW : g.MeasureString(TagText[i].ToString(), f, PointF.Empty, fmt).Width;
            return w;
        }
        private int ContentHeight => Math.Max(8, ClientSize.Height - Padding.Vertical);
        public int PreferredWidthFor(int height) {
            int contentH = Math.Max(8, height - Padding.Vertical);
            // A 1×1 bitmap supplies a Graphics for measuring without needing a window handle. The
            // text hint matches OnPaint so the widths agree.
            using (var bmp = new Bitmap(1, 1)) using (var g = Graphics.FromImage(bmp)) {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                int icon, gap; Font nm, tg; SizeF nsz; float tagNat, textW;
                Metrics(g, contentH, out icon, out gap, out nm, out tg, out nsz, out tagNat, out textW);
                nm.Dispose(); tg.Dispose();
                // For height 56 and no padding, this gives 56 + 9 + ceil(textW) + 2.
                return icon + gap + (int)Math.Ceiling(textW) + Padding.Horizontal + 2;
            }
        }
        public override Size GetPreferredSize(Size proposedSize) {
            // Uses the current height, or 56 when there is none, and ignores proposedSize.
            int h = Height > 0 ? Height : 56;
            return new Size(PreferredWidthFor(h), h);
        }
        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            if (!AutoWidth || _adjusting || Height <= 0) return;
            int want = PreferredWidthFor(Height);
            if (want == Width) return;
            // Assigning Width raises OnSizeChanged again; _adjusting makes that nested call return
            // at once.
            _adjusting = true; try { Width = want; } finally { _adjusting = false; }
        }
        /// <summary>
        /// Padding changes the preferred width, so the width is recomputed as if the size had
        /// changed.
        /// </summary>
        protected override void OnPaddingChanged(EventArgs e) { base.OnPaddingChanged(e); OnSizeChanged(e); Invalidate(); }

        public bool HitTransparent { get; set; }
        protected override void WndProc(ref Message m) {
            // When HitTransparent is set, message 0x84 is answered with -1 and never reaches the
            // base handler.
            if (HitTransparent && m.Msg == 0x84) { m.Result = (IntPtr)(-1); return; }
            base.WndProc(ref m);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // The background is cleared only when it is fully opaque, so a transparent BackColor
            // lets the parent show through.
            if (BackColor.A == 255) g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            int contentH = ContentHeight;
            int icon, gap; Font nameFont, tagFont; SizeF nameSize; float tagNatural, textW;
            Metrics(g, contentH, out icon, out gap, out nameFont, out tagFont, out nameSize, out tagNatural, out textW);
            try {
                float totalW = icon + gap + textW;
                float startX = CenterContent ? (ClientSize.Width - totalW) / 2f : Padding.Left;
                float startY = Padding.Top;
                if (_icon != null) g.DrawImage(_icon, new RectangleF(startX, startY, icon, icon));

                float textX = startX + icon + gap;
                float cap = nameSize.Height;
                float lineH = tagFont.GetHeight(g);
                // The text block is the name's cap height cut to 86% plus one tag line. It is
                // centred in the content height and raised by 8% of the cap height.
                float blockH = cap * 0.86f + lineH;
                float blockY = startY + (contentH - blockH) / 2f - cap * 0.08f;
                using (var nb = new SolidBrush(IsDark ? BlueDark : BlueLight))
                    g.DrawString(NameText, nameFont, nb, textX, blockY, StringFormat.GenericTypographic);

                float tagBase = blockY + cap * 0.86f;
                float[] cw = CharWidths(g, tagFont);
                int n = cw.Length;
                // Spreads the tag's spare width evenly over the gaps between its characters. If
                // the name is 150 wide, the tag's natural width is 130 and the tag has 21
                // characters, each gap gets 20/20 = 1 px. When the tag is the wider line, the
                // spacing is 0.
                float extra = n > 1 ? Math.Max(0f, (textW - tagNatural) / (n - 1)) : 0f;
                float p = textX;
                using (var ob = new SolidBrush(Orange))
                    for (int i = 0; i < n; i++) {
                        // Spaces are never drawn but still advance the pen by their measured width
                        // plus the spacing.
                        if (TagText[i] != ' ') g.DrawString(TagText[i].ToString(), tagFont, ob, p, tagBase, StringFormat.GenericTypographic);
                        p += cw[i] + extra;
                    }
            } finally { nameFont.Dispose(); tagFont.Dispose(); }
        }
        protected override void Dispose(bool disposing) { if (disposing && _icon != null) { _icon.Dispose(); _icon = null; } base.Dispose(disposing); }
    }
}
