/*
 * Shows a modal picker with one button per service, in the list's order, plus a cancel button. A
 * click, or a number key for the first nine services, stores that service's Id in
 * SelectedServiceId and closes with OK. The layout is measured once in the constructor: the button
 * flow wraps at 440 pixels and the form is sized around it. Icon bitmaps are built per button and
 * kept in _images so Dispose can free them.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    /// <summary>
    /// Picks which registered service's WhatsApp to open the chat through. The buttons show
    /// the services' icons, and the number keys 1-9 choose too.
    /// </summary>
    public class WhatsAppPickerForm : Form
    {
        /// <summary>
        /// Stays null when the dialog is cancelled.
        /// </summary>
        public string SelectedServiceId { get; private set; }

        private readonly List<ServiceItem> _services;
        /// <summary>
        /// Holds every bitmap made by LoadIcon so Dispose can free them with the form.
        /// </summary>
        private readonly List<Image> _images = new List<Image>();

        public WhatsAppPickerForm(IList<ServiceItem> services, string phone)
        {
            // Copying keeps the key-to-service mapping fixed even if the caller's list changes
            // later.
            _services = new List<ServiceItem>(services);
            Text = L.T("إرسال من أي رقم؟");
            RightToLeft = L.RightToLeft;
            RightToLeftLayout = L.Rtl;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            // KeyPreview lets the form's KeyDown see number keys even while a button has focus.
            KeyPreview = true;
            Font = new Font("Segoe UI", 10f);
            if (AppIconProvider.Icon != null) Icon = AppIconProvider.Icon;

            var label = new Label
            {
                Text = L.F("فتح محادثة مع: {0}\nاختر الرقم الذي تُرسل منه (أو اضغط رقمه 1، 2، 3...):", phone),
                AutoSize = true, Location = new Point(16, 12)
            };
            Controls.Add(label);

            var flow = new FlowLayoutPanel
            {
                Location = new Point(16, 62),
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight
            };
            for (int i = 0; i < _services.Count; i++)
            {
                var svc = _services[i];
                var button = new Button
                {
                    Text = (i < 9 ? (i + 1) + "  " : "") + svc.Name,
                    Size = new Size(136, 52),
                    Margin = new Padding(0, 0, 8, 8),
                    TextImageRelation = TextImageRelation.ImageBeforeText,
                    Image = LoadIcon(svc, 32),
                    Cursor = Cursors.Hand,
                    Tag = svc.Id
                };
                // The Id comes from the sender's Tag rather than the loop variable, so each button
                // reports its own service.
                button.Click += (s, e) => Choose((string)((Button)s).Tag);
                flow.Controls.Add(button);
            }
            Controls.Add(flow);
            // Forces the flow to lay out now so that PreferredSize below reflects the wrapped
            // buttons.
            flow.PerformLayout();

            var cancel = new Button
            {
                Text = L.T("إلغاء"),
                Size = new Size(110, 34),
                DialogResult = DialogResult.Cancel,
            };
            Controls.Add(cancel);
            CancelButton = cancel;

            // The extra 32 is the 16-pixel margin on each side. For example, a flow 432 wide and a
            // label 300 wide give 464; a narrow flow and label keep the 320 minimum.
            int w = System.Math.Max(320, System.Math.Max(label.PreferredWidth, flow.PreferredSize.Width) + 32);
            int bottom = flow.Top + flow.PreferredSize.Height;
            cancel.Location = new Point(16, bottom + 8);
            ClientSize = new Size(w, cancel.Bottom + 14);

            // Keys 1..9 (top row or numpad) pick the same way the clicks do
            KeyDown += (s, e) =>
            {
                int d = -1;
                // For example, NumPad3 gives d = 2 and picks the third service, but only when at
                // least three services exist. Other keys leave d at -1.
                if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9) d = (int)e.KeyCode - (int)Keys.D1;
                else if (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad9) d = (int)e.KeyCode - (int)Keys.NumPad1;
                if (d >= 0 && d < _services.Count)
                {
                    e.Handled = true;
                    Choose(_services[d].Id);
                }
            };

            ThemeManager.ApplyToDialog(this, ThemeManager.Current);
            DpiHelper.ScaleForm(this);
        }

        private void Choose(string serviceId)
        {
            SelectedServiceId = serviceId;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns null for a missing path, missing file or any load error, so the button shows
        /// text only. The source is read into memory and redrawn onto a new s × s bitmap, so the
        /// returned image does not depend on the file or on the disposed source stream.
        /// </summary>
        private Image LoadIcon(ServiceItem svc, int size)
        {
            try
            {
                string path = IconStore.ResolveIconPath(svc);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                int s = DpiHelper.S(size);
                using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                using (var src = Image.FromStream(ms))
                {
                    var bmp = new Bitmap(s, s);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, s, s);
                    }
                    _images.Add(bmp);
                    return bmp;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Frees the icon bitmaps only on an explicit dispose, then lets the base class dispose the
        /// form and its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                foreach (var img in _images) img.Dispose();
            base.Dispose(disposing);
        }
    }
}
