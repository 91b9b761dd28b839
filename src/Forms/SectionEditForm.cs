/*
 * Runs a dialog that gathers a section name, an optional device-only scope and a set of ticked
 * services, which the caller reads through the public properties after it closes. The constructor
 * copies the services, builds a workspace id to name map, and labels each row with the other
 * sections holding that service. Ticking a service that already sits in other sections posts a
 * second prompt through BeginInvoke. That prompt either records the service in _moveOnly or
 * unticks the row, with _suppressCheck muting the resulting ItemCheck event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    // Used both for creating a new section and for editing an existing one.
    public class SectionEditForm : Form
    {
        private readonly TextBox _txtName = new TextBox();
        private readonly CheckBox _chkLocal = new CheckBox();
        private readonly CheckedListBox _lstServices = new CheckedListBox();
        /// <summary>
        /// Row i of _lstServices is built from _services[i], and both SelectedServiceIds and
        /// OnServiceCheck rely on that index match.
        /// </summary>
        private readonly List<ServiceItem> _services;
        // Services the user chose to move here instead of adding them alongside their other sections.
        private readonly HashSet<string> _moveOnly = new HashSet<string>();
        /// <summary>
        /// Raised only while the code itself unticks a row, so OnServiceCheck does not treat that
        /// change as a user action.
        /// </summary>
        private bool _suppressCheck;
        private readonly string _sectionId;            // null creating new
        private readonly bool _showScope;              // _chkLocal.Visible reads false once the dialog has closed
        private Dictionary<string, string> _wsNames;   // workspace id -> name at this moment

        /// <summary>
        /// Hands out a copy, so callers cannot alter the set the prompt keeps updating.
        /// </summary>
        public HashSet<string> MoveOnlyIds { get { return new HashSet<string>(_moveOnly); } }
        public string SectionName { get { return _txtName.Text.Trim(); } }
        /// <summary>
        /// Stays false when the scope checkbox was hidden, even if the constructor received
        /// localOnly as true.
        /// </summary>
        public bool LocalOnly { get { return _showScope && _chkLocal.Checked; } }

        public HashSet<string> SelectedServiceIds
        {
            get
            {
                var ids = new HashSet<string>();
                // Reads tick state by position; two services sharing an Id collapse into one
                // entry.
                for (int i = 0; i < _services.Count; i++)
                    if (_lstServices.GetItemChecked(i)) ids.Add(_services[i].Id);
                return ids;
            }
        }

        public SectionEditForm(string title, string name, bool showScope, bool localOnly,
                               List<ServiceItem> services, List<WorkspaceItem> workspaces,
                               string sectionId)
        {
            // ToList gives the form its own list, so changes to the caller's list cannot shift
            // rows away from their services.
            _services = (services ?? new List<ServiceItem>()).ToList();
            // Null items and null ids are dropped because dictionary keys cannot be null, and
            // grouping keeps the first name per id so a duplicate id does not make ToDictionary
            // throw.
            _wsNames = (workspaces ?? new List<WorkspaceItem>())
                .Where(w => w != null && w.Id != null)
                .GroupBy(w => w.Id).ToDictionary(g => g.Key, g => g.First().Name);
            _sectionId = sectionId;

            Text = title;
            RightToLeft = L.RightToLeft;
            RightToLeftLayout = L.Rtl;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            if (AppIconProvider.Icon != null) Icon = AppIconProvider.Icon;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(440, 470);

            var lblName = new Label { Text = L.T("اسم القسم:"), AutoSize = true, Location = new Point(16, 14) };
            _txtName.Text = name ?? "";
            _txtName.SetBounds(16, 40, 408, 28);

            _chkLocal.Text = L.T("خاص بهذا الجهاز فقط");
            _chkLocal.AutoSize = true;
            _chkLocal.Location = new Point(16, 76);
            _chkLocal.Checked = localOnly;
            _chkLocal.Visible = _showScope = showScope;

            // The list starts lower when the checkbox shows, and its height fills the space above
            // the buttons: with scope, 470 - 136 - 60 = 274.
            int y = showScope ? 110 : 82;
            var lblSvc = new Label { Text = L.T("خدمات هذا القسم:"), AutoSize = true, Location = new Point(16, y) };
            _lstServices.SetBounds(16, y + 26, 408, 470 - (y + 26) - 60);
            _lstServices.CheckOnClick = true;
            _lstServices.Font = new Font("Segoe UI", 11f);
            _lstServices.IntegralHeight = false;
            for (int i = 0; i < _services.Count; i++)
            {
                var s = _services[i];
                // When creating, sectionId is null, so no row starts ticked.
                bool inSection = sectionId != null && s.InWorkspace(sectionId);
                var others = OtherSections(s);
                // A row in this section shows its other sections with an "also" wording or no
                // suffix; a row elsewhere lists those sections, and a row in no section gets a "no
                // section" note.
                string suffix = others.Count > 0
                    ? "   — " + (inSection
                        ? L.F("أيضاً في: {0}", string.Join(L.T("، "), others))
                        : L.F("في: {0}", string.Join(L.T("، "), others)))
                    : (inSection ? "" : "   — " + L.T("بدون قسم"));
                // Rows are added before the ItemCheck handler is attached, so the initial ticks
                // never trigger the add-or-move prompt.
                _lstServices.Items.Add(s.Name + "  ·  " + AddServiceForm.ServiceTypeName(s.Url) + suffix, inSection);
            }
            _lstServices.ItemCheck += OnServiceCheck;
            if (_services.Count == 0) { _lstServices.Enabled = false; }

            var btnOk = new Button { Text = L.T("موافق"), DialogResult = DialogResult.OK,
                                     Location = new Point(16, 424), Size = new Size(110, 34) };
            var btnCancel = new Button { Text = L.T("إلغاء"), DialogResult = DialogResult.Cancel,
                                         Location = new Point(134, 424), Size = new Size(110, 34) };
            btnOk.Click += (s, e) =>
            {
                // Setting DialogResult back to None keeps the dialog open while the name is blank
                // or whitespace.
                if (string.IsNullOrWhiteSpace(_txtName.Text)) { DialogResult = DialogResult.None; _txtName.Focus(); }
            };

            Controls.AddRange(new Control[] { lblName, _txtName, _chkLocal, lblSvc, _lstServices, btnOk, btnCancel });
            AcceptButton = btnOk; CancelButton = btnCancel;
            ThemeManager.ApplyToDialog(this, ThemeManager.Current);
            DpiHelper.ScaleForm(this);
            Shown += (s, e) => { _txtName.Focus(); _txtName.SelectAll(); };
        }

        /// <summary>
        /// Returns the names of every section holding the service except the one being edited; ids
        /// absent from _wsNames are skipped silently.
        /// </summary>
        private List<string> OtherSections(ServiceItem s)
        {
            var res = new List<string>();
            foreach (var w in s.AllWorkspaceIds())
            {
                if (w == _sectionId) continue;
                string nm; if (_wsNames.TryGetValue(w, out nm)) res.Add(nm);
            }
            return res;
        }

        // A ticked service is normally added to this section (it may then appear
        // in several). When it already lives elsewhere the user is asked whether
        // to add it here too or move it here.
        private void OnServiceCheck(object sender, ItemCheckEventArgs e)
        {
            // Ignores self-made unticks and out-of-range indexes.
            if (_suppressCheck || e.Index < 0 || e.Index >= _services.Count) return;
            var s = _services[e.Index];
            // Unticking always clears any earlier move choice for that service.
            if (e.NewValue != CheckState.Checked) { _moveOnly.Remove(s.Id); return; }
            if (_sectionId != null && s.InWorkspace(_sectionId)) return;   // nothing changes
            var others = OtherSections(s);
            if (others.Count == 0) return;   // free already: plain move, no prompt

            // Values are copied into locals because the event args are not used after the handler
            // returns.
            int index = e.Index; string svc = s.Name ?? ""; string where = string.Join(L.T("، "), others);
            // The prompt is posted rather than shown inline, so the tick is applied first; Cancel
            // then reverses it with SetItemChecked, whose own ItemCheck event is ignored through
            // _suppressCheck.
            BeginInvoke(new Action(() =>
            {
                var dlg = AskAddOrMove(svc, where);
                if (dlg == DialogResult.Yes) { _moveOnly.Remove(s.Id); }            // add here too
                else if (dlg == DialogResult.No) { _moveOnly.Add(s.Id); }           // move here
                else { _suppressCheck = true; try { _lstServices.SetItemChecked(index, false); } finally { _suppressCheck = false; } }
            }));
        }

        private DialogResult AskAddOrMove(string service, string otherSections)
        {
            // Uses the name typed so far, with a generic fallback while the box is still empty.
            string sectionName = string.IsNullOrWhiteSpace(_txtName.Text) ? L.T("هذا القسم") : _txtName.Text.Trim();
            using (var dlg = new Form())
            {
                dlg.Text = Text; dlg.RightToLeft = L.RightToLeft; dlg.RightToLeftLayout = L.Rtl;
                dlg.FormBorderStyle = FormBorderStyle.FixedSingle;
                if (AppIconProvider.Icon != null) dlg.Icon = AppIconProvider.Icon;
                dlg.MinimizeBox = dlg.MaximizeBox = false; dlg.ShowInTaskbar = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.Font = new Font("Segoe UI", 10f);
                dlg.ClientSize = new Size(520, 140);
                // UseMnemonic is off so an ampersand in a service or section name shows literally
                // instead of becoming an access key.
                var lbl = new Label { Text = L.F("«{0}» موجودة في: {1}", service, otherSections), AutoSize = false,
                                      Location = new Point(16, 16), Size = new Size(488, 48), UseMnemonic = false };
                var bAdd = new Button { Text = L.F("إضافة إلى «{0}» أيضاً", sectionName), DialogResult = DialogResult.Yes,
                                        Location = new Point(16, 84), Size = new Size(190, 36), UseMnemonic = false };
                var bMove = new Button { Text = L.F("نقل إلى «{0}» فقط", sectionName), DialogResult = DialogResult.No,
                                         Location = new Point(214, 84), Size = new Size(170, 36), UseMnemonic = false };
                var bCancel = new Button { Text = L.T("إلغاء"), DialogResult = DialogResult.Cancel,
                                           Location = new Point(392, 84), Size = new Size(112, 36) };
                dlg.Controls.AddRange(new Control[] { lbl, bAdd, bMove, bCancel });
                // Enter chooses add, and Escape cancels, which unticks the row.
                dlg.AcceptButton = bAdd; dlg.CancelButton = bCancel;
                ThemeManager.ApplyToDialog(dlg, ThemeManager.Current);
                DpiHelper.ScaleForm(dlg);
                // Yes means add, No means move, and Cancel, including closing the window, makes
                // the caller untick the row.
                return dlg.ShowDialog(this);
            }
        }
    }
}
