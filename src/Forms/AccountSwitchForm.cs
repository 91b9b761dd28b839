/*
 * Builds a fixed, non-closable dialog shown when the signed-in account differs from the one last
 * recorded on the device. It names both accounts and says whether the current one has saved
 * services. The caller reads the choice from DialogResult: Yes from the accent button, No from the
 * second one. Every control sits in one top-down flow panel, and the auto-sized form wraps around
 * it.
 */
using System.Drawing;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    /// <summary>
    /// إشعار ودّي يظهر عند دخول حساب يختلف عن آخر حساب سُجّل على هذا الجهاز: يشرح أن
    /// خدمات الحساب السابق تُحفظ جانباً (لا تُحذف) ويقدّم زراً واضحاً لاستعمال
    /// خدمات هذا الحساب \u2014 مع إمكانية الإبقاء على الخدمات الحالية.
    /// </summary>
    public class AccountSwitchForm : Form
    {
        /// <summary>
        /// previous and current are only formatted into the info text; hasSaved only picks the
        /// first sentence of the note.
        /// </summary>
        public AccountSwitchForm(string previous, string current, bool hasSaved)
        {
            Theme t = ThemeManager.Current;
            var accent = SettingsPalette.Accent(t);

            Text = "TelmeTor";
            if (Services.AppIconProvider.Icon != null) Icon = Services.AppIconProvider.Icon;
            RightToLeft = L.RightToLeft;
            RightToLeftLayout = L.Rtl;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without a control box there is no title-bar close button, which leaves the two
            // buttons as the visible ways out.
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; ControlBox = false;
            Font = new Font("Segoe UI", 10f);
            BackColor = SettingsPalette.CardBack(t);
            ForeColor = t.DialogFore;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(24, 20, 24, 18);

            var icon = new Label
            {
                Text = "\uE748",
                Font = new Font("Segoe MDL2 Assets", 22f),
                ForeColor = accent,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8)
            };

            // A MaximumSize of 440 by 0 caps the width but not the height, so long translated text
            // wraps onto more lines; title, info and note share this width.
            var title = new Label
            {
                Text = L.T("دخلت بحساب مختلف"),
                Font = new Font("Segoe UI Semibold", 12.5f),
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 6)
            };

            // UseMnemonic is off so an ampersand in an account name is drawn as-is instead of
            // becoming an access-key underline.
            var info = new Label
            {
                Text = L.F("الحساب السابق على هذا الجهاز: {0}", previous) + "\n"
                     + L.F("الحساب الحالي: {0}", current),
                ForeColor = SettingsPalette.Muted(t),
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 12)
            };

            // With hasSaved=false, for instance, the note gives the new-account sentence and then
            // the line saying the previous account's services are kept aside.
            var note = new Label
            {
                Text = (hasSaved
                    ? L.T("لهذا الحساب خدمات محفوظة على هذا الجهاز من قبل.")
                    : L.T("هذا الحساب جديد على هذا الجهاز، فيبدأ بقائمة خدمات فارغة.")) + "\n"
                    + L.T("خدمات الحساب السابق وجلساته تُحفظ جانباً ولا تُحذف، وتعود عندما يدخل مرة أخرى."),
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 18)
            };

            // Clicking it closes the modal dialog with Yes; the right margin of 10 separates it
            // from the second button.
            var btnUse = new Button
            {
                Text = L.T("استعمال خدمات هذا الحساب"),
                AutoSize = true,
                MinimumSize = new Size(150, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = accent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 10f),
                DialogResult = DialogResult.Yes,
                Margin = new Padding(0, 0, 10, 0),
                Cursor = Cursors.Hand
            };
            btnUse.FlatAppearance.BorderSize = 0;
            btnUse.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(accent, Color.White, 0.12f);

            var btnKeep = new Button
            {
                Text = L.T("المتابعة بنفس الخدمات"),
                AutoSize = true,
                MinimumSize = new Size(150, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = SettingsPalette.CardBack(t),
                ForeColor = t.DialogFore,
                DialogResult = DialogResult.No,
                Margin = new Padding(0),
                Cursor = Cursors.Hand
            };
            btnKeep.FlatAppearance.BorderColor = SettingsPalette.CardBorder(t);
            btnKeep.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(SettingsPalette.CardBack(t), t.DialogFore, 0.07f);

            // WrapContents false keeps both buttons on one row even when their labels grow.
            var btns = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0)
            };
            btns.Controls.Add(btnUse);
            btns.Controls.Add(btnKeep);

            var layout = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0),
                Dock = DockStyle.Fill
            };
            foreach (var ctl in new Control[] { icon, title, info, note, btns })
                layout.Controls.Add(ctl);

            Controls.Add(layout);
            // Enter presses the keep button, so a reflexive Enter answers No and leaves the
            // current services in place.
            AcceptButton = btnKeep;
            // Runs after every control has been added to the form.
            DpiHelper.ScaleForm(this);
        }
    }
}
