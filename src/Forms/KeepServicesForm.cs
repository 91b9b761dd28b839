/*
 * Asks the user which services stay active under the free license. It allows at most two checked
 * and enables Save only for one or two. The list is filled from services in order, prechecking
 * those whose Id appears in kept. The ItemCheck handler blocks a third check and schedules
 * UpdateSave. Save writes the checked services' Ids to Result and closes with OK, while Cancel
 * leaves Result null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    /// <summary>Pick the two services an expired free license keeps active.</summary>
    public class KeepServicesForm : Form
    {
        private readonly CheckedListBox _list = new CheckedListBox();
        private readonly Button _btnSave;
        /// <summary>
        /// Keeps the list order, so a checked index maps straight to its service.
        /// </summary>
        private readonly List<ServiceItem> _items;
        public List<string> Result { get; private set; }

        public KeepServicesForm(IList<ServiceItem> services, IEnumerable<string> kept, int graceDays)
        {
            var th = ThemeManager.Current;
            var accent = SettingsPalette.Accent(th);
            _items = services.ToList();
            Text = L.T("اختر خدمتين للاحتفاظ بهما");
            if (AppIconProvider.Icon != null) Icon = AppIconProvider.Icon;
            RightToLeft = L.RightToLeft; RightToLeftLayout = L.Rtl;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            Font = new Font("Segoe UI", 10f);
            BackColor = SettingsPalette.CardBack(th); ForeColor = th.DialogFore;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(22, 18, 22, 16);

            var lbl = new Label
            {
                Text = graceDays > 0
                    ? L.F("الرخصة المجانية تسمح بخدمتين. الخدمات الأخرى تتوقف بعد {0} يوماً وتُخفى، ولا تُحذف: تعود فوراً عند الاشتراك.", graceDays)
                    : L.T("الرخصة المجانية تسمح بخدمتين. الخدمات الأخرى متوقفة ومخفية، ولا تُحذف: تعود فوراً عند الاشتراك."),
                AutoSize = true, MaximumSize = new Size(380, 0), UseMnemonic = false,
                Margin = new Padding(0, 0, 0, 12),
            };

            _list.CheckOnClick = true;
            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.BackColor = th.InputBack; _list.ForeColor = th.InputFore;
            _list.Width = 380;
            // Grows 26 pixels per service, kept between 90 and 320. For example, 3 services give
            // 86, raised to 90, and 20 give 528, capped at 320.
            _list.Height = Math.Min(320, Math.Max(90, _items.Count * 26 + 8));
            _list.IntegralHeight = false;
            _list.Margin = new Padding(0, 0, 0, 14);
            // A null kept list prechecks nothing, and Ids that match no service are ignored. A
            // service whose Name is null is listed by its Id.
            var keptSet = new HashSet<string>(kept ?? new string[0]);
            foreach (var s in _items) _list.Items.Add(s.Name ?? s.Id, keptSet.Contains(s.Id));
            _list.ItemCheck += (s, e) =>
            {
                // ItemCheck fires before the change lands, so CheckedIndices still holds the old
                // count. Adding one for a new check predicts the count after it: two checked plus
                // a third gives 3, and that check is reverted.
                int after = _list.CheckedIndices.Count + (e.NewValue == CheckState.Checked ? 1 : -1);
                if (e.NewValue == CheckState.Checked && after > 2)
                    e.NewValue = CheckState.Unchecked; // at quota: ignore the extra pick
                // Deferred with BeginInvoke so UpdateSave reads CheckedIndices after the change is
                // applied.
                BeginInvoke(new Action(UpdateSave));
            };

            _btnSave = new Button
            {
                Text = L.T("حفظ"), AutoSize = true, MinimumSize = new Size(110, 34),
                FlatStyle = FlatStyle.Flat, BackColor = accent, ForeColor = Color.White,
                Margin = new Padding(0, 0, 10, 0),
            };
            _btnSave.FlatAppearance.BorderSize = 0;
            _btnSave.Click += (s, e) =>
            {
                // Ids come back in list order; setting DialogResult closes the modal dialog.
                Result = _list.CheckedIndices.Cast<int>().Select(i => _items[i].Id).ToList();
                DialogResult = DialogResult.OK;
            };
            var btnCancel = new Button
            {
                Text = L.T("إلغاء"), AutoSize = true, MinimumSize = new Size(100, 34),
                FlatStyle = FlatStyle.Flat, BackColor = SettingsPalette.CardBack(th), ForeColor = th.DialogFore,
                DialogResult = DialogResult.Cancel, Margin = new Padding(0),
            };
            btnCancel.FlatAppearance.BorderColor = SettingsPalette.CardBorder(th);

            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            buttons.Controls.Add(_btnSave); buttons.Controls.Add(btnCancel);
            var panel = new FlowLayoutPanel
            {
                AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Margin = new Padding(0), Dock = DockStyle.Fill,
            };
            panel.Controls.Add(lbl); panel.Controls.Add(_list); panel.Controls.Add(buttons);
            Controls.Add(panel);
            CancelButton = btnCancel;

            // Sets Save from the prechecked items, so with nothing kept it starts disabled.
            UpdateSave();
            DpiHelper.ScaleForm(this);
        }

        private void UpdateSave()
        {
            int n = _list.CheckedIndices.Count;
            _btnSave.Enabled = n >= 1 && n <= 2;
        }
    }
}
