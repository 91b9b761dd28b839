/*
 * Shows a fixed, auto-sized modal dialog with a caller-supplied heading, a fixed body text, and
 * two buttons: one opens the pricing page and one closes. ShowFor is the only way in, because the
 * constructor is private.
 */
using System.Drawing;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    /// <summary>
    /// Shown when the limited license reaches one of its limits. Lists what the full
    /// license gives and offers to open the pricing page.
    /// </summary>
    public class UpgradeForm : Form
    {
        /// <summary>
        /// Logs the title, shows the dialog modally over owner and disposes it once closed. Nothing
        /// is returned to the caller.
        /// </summary>
        public static void ShowFor(IWin32Window owner, string title)
        {
            AppLog.Info("License: upgrade prompt — " + title);
            using (var f = new UpgradeForm(title)) f.ShowDialog(owner);
        }

        private UpgradeForm(string title)
        {
            Theme t = ThemeManager.Current;
            Color accent = SettingsPalette.Accent(t);
            Text = "TelmeTor";
            if (AppIconProvider.Icon != null) Icon = AppIconProvider.Icon;
            RightToLeft = L.RightToLeft;
            RightToLeftLayout = L.Rtl;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 10f);
            BackColor = SettingsPalette.CardBack(t);
            ForeColor = t.DialogFore;
            // GrowAndShrink lets the form take its size from root's preferred size plus Padding,
            // so the dialog's size follows the text length.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(24, 20, 24, 18);

            // Icon glyph drawn from the Segoe MDL2 Assets symbol font in the team accent colour.
            var mark = new Label
            {
                Text = "\uE72E",
                Font = new Font("Segoe MDL2 Assets", 22f),
                ForeColor = SettingsPalette.TeamAccent(t),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8)
            };
            // A MaximumSize of width 400 and height 0 makes the label wrap at 400 pixels and grow
            // downward as needed. UseMnemonic = false keeps an '&' in the title from being treated
            // as an access key.
            var head = new Label
            {
                Text = title,
                Font = new Font("Segoe UI Semibold", 12.5f),
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 8)
            };
            var body = new Label
            {
                Text = L.T("الرخصة العادية تعطيك: خدمات بلا حدود، والأقسام، ونصوصاً محفوظة بلا حدود، وقفل البرنامج بكلمة مرور، والإيقاف المؤقت، وعدم الإزعاج التلقائي، وفتح المحادثات من المتصفح."),
                ForeColor = SettingsPalette.Muted(t),
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 18)
            };

            // This button has no DialogResult. Its Click handler opens pricing and closes the form
            // itself, and Enter triggers the same path through AcceptButton.
            var go = new Button
            {
                Text = L.T("اشترك الآن"),
                AutoSize = true,
                MinimumSize = new Size(130, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = accent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 10f),
                Margin = new Padding(0, 0, 10, 0),
                Cursor = Cursors.Hand
            };
            go.FlatAppearance.BorderSize = 0;
            go.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(accent, Color.White, 0.12f);
            go.Click += (s, e) => { LicenseManager.OpenPricing(); Close(); };

            var close = new Button
            {
                Text = L.T("إغلاق"),
                AutoSize = true,
                MinimumSize = new Size(100, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = SettingsPalette.CardBack(t),
                ForeColor = t.DialogFore,
                DialogResult = DialogResult.Cancel,
                Margin = new Padding(0),
                Cursor = Cursors.Hand
            };
            // FlatAppearance's border size is left at its default, so the close button keeps a
            // visible border in CardBorder colour, unlike go.
            close.FlatAppearance.BorderColor = SettingsPalette.CardBorder(t);
            close.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(
                SettingsPalette.CardBack(t), t.DialogFore, 0.07f);

            // The 10-pixel right margin on go is the only spacing between the two buttons.
            var buttons = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = new Padding(0),
                FlowDirection = FlowDirection.LeftToRight
            };
            buttons.Controls.Add(go);
            buttons.Controls.Add(close);

            // A top-down flow with no wrapping stacks mark, head, body and buttons in the order
            // they are added below. Each label's bottom margin sets the gaps.
            var root = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0),
                Dock = DockStyle.Fill
            };
            root.Controls.Add(mark);
            root.Controls.Add(head);
            root.Controls.Add(body);
            root.Controls.Add(buttons);
            Controls.Add(root);
            AcceptButton = go;
            CancelButton = close;
            DpiHelper.ScaleForm(this);
        }
    }
}
