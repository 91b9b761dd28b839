/*
 * Rebuilds settings pages into card layouts and keeps the team-sync pills in step with the sync
 * state. CardifySection and StyleListPage take a page's existing controls out, record each one's
 * visibility, and pass them to FillContainer, which groups them into SettingsCard boxes of
 * SettingsRow rows, dividers and notes, creating pills through MakeRow and MakePill. Each page
 * stores a relayout action in _sectionRelayout that runs on resize and from RefreshPills; it pins
 * card widths to the page and corrects the scroll extent. Pill clicks, their menus and the team
 * checkboxes all go through SetSyncItem, which updates _syncState and then calls RefreshPills.
 * ApplyRedesignColors later recolors the whole tree with palette colors.
 */
using TelmeTor.Controls;
using TelmeTor.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TelmeTor.Forms
{
    /// <summary>
    /// Settings window.
    /// </summary>
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Creates a clickable pill for one sync item. It is active and visible only while team
        /// mode is on in the form, and it shows as shared when _syncState holds the item. The
        /// tooltip is attached only when SyncItemLabels has an entry for the item. Every pill goes
        /// into _pills so RefreshPills can update it later.
        /// </summary>
        private SharedPill MakePill(string item)
        {
            var p = new SharedPill { Item = item, Cursor = System.Windows.Forms.Cursors.Hand };
            p.Active = _teamOnInForm; p.Visible = _teamOnInForm;
            p.SetShared(_syncState.Contains(item));
            string expl;
            if (SyncItemLabels.TryGetValue(item, out expl))
                new ToolTip().SetToolTip(p, L.T("اضغط لاختيار: مشترك مع الفريق أو خاص بهذا الجهاز"));
            // A click opens the shared/local menu instead of toggling directly, so the user always
            // picks an explicit choice.
            p.Click += (s, e) => ShowPillMenu(p);
            _pills.Add(p);
            return p;
        }

        /// <summary>
        /// Builds a one-off menu. It holds a disabled line listing what the item covers (only when
        /// SyncItemLabels knows the item), a separator, and two choices whose check marks come from
        /// _syncState, so exactly one is checked. Both choices go through SetSyncItem, which keeps
        /// the checkbox and the pills consistent.
        /// </summary>
        private void ShowPillMenu(SharedPill pill)
        {
            var item = pill.Item;
            var menu = new ContextMenuStrip { RightToLeft = L.RightToLeft };
            string expl;
            if (SyncItemLabels.TryGetValue(item, out expl))
                menu.Items.Add(new ToolStripMenuItem(L.F("يشمل: {0}", L.T(expl))) { Enabled = false });
            menu.Items.Add(new ToolStripSeparator());
            var shared = _syncState.Contains(item);
            var inShared = new ToolStripMenuItem(L.T("مشترك مع الفريق")) { Checked = shared };
            var inLocal = new ToolStripMenuItem(L.T("خاص بهذا الجهاز")) { Checked = !shared };
            inShared.Click += (s, e) => SetSyncItem(item, true);
            inLocal.Click += (s, e) => SetSyncItem(item, false);
            menu.Items.Add(inShared);
            menu.Items.Add(inLocal);
            // Disposal is queued with BeginInvoke so the menu is not disposed while its own Closed
            // event is still running.
            menu.Closed += (s, e) => BeginInvoke((Action)menu.Dispose);
            ThemeManager.ApplyToMenu(menu, ThemeManager.Current);
            // Opens the menu just under the pill, 2 pixels below its bottom edge.
            menu.Show(pill, new Point(0, pill.Height + 2));
        }

        /// <summary>Sets a team switch (pill or one of the block's CheckBoxes) and
        /// keeps it synced in all places.</summary>
        private void SetSyncItem(string item, bool on)
        {
            // The state changes first because the later checkbox update and RefreshPills both read
            // _syncState.
            if (on) _syncState.Add(item); else _syncState.Remove(item);
            CheckBox cb;
            // The checkbox is touched only when it exists for this item and differs from the new
            // value. _syncingChecks marks that the change comes from here, so a nested SetSyncItem
            // call raised by the checkbox's change event leaves the checkbox alone.
            if (!_syncingChecks && _teamSyncChecks.TryGetValue(item, out cb) && cb.Checked != on)
            {
                _syncingChecks = true;
                // finally clears the flag even if a handler throws, so later changes are not
                // blocked.
                try { cb.Checked = on; } finally { _syncingChecks = false; }
            }
            RefreshPills();
        }

        /// <summary>
        /// Reapplies team-mode visibility and the shared state to every pill and legend line. It
        /// then refreshes everything that depends on them: field enabled states, the mode bar, the
        /// local auto-refresh row, and the quick-reply list with its current selection kept.
        /// </summary>
        private void RefreshPills()
        {
            foreach (var p in _pills)
            {
                p.Active = _teamOnInForm; p.Visible = _teamOnInForm;
                p.SetShared(_syncState.Contains(p.Item));
            }
            foreach (var l in _legendLines) l.Visible = _teamOnInForm;
            ApplySharedFieldStates();
            StyleModeBar();
            UpdateWaLocalRow();
            if (lstQuickReplies != null) RefreshQuickReplyList(lstQuickReplies.SelectedIndex);
            // Relayout comes last because the steps above can show or hide controls, which changes
            // card heights and the scroll extent.
            foreach (var rl in _sectionRelayout.Values) rl();
        }

        /// <summary>The local auto-refresh row shows only while team mode is on and
        /// "waAutoRefresh" is team-synced; the divider above it follows.</summary>
        private void UpdateWaLocalRow()
        {
            // Returns quietly until the combo exists and has been wrapped in a SettingsRow with a
            // parent.
            if (cmbWaAutoRefreshLocal == null) return;
            var row = cmbWaAutoRefreshLocal.Parent as SettingsRow;
            if (row == null || row.Parent == null) return;
            var have = _teamOnInForm && _syncState.Contains("waAutoRefresh");
            row.Visible = have;
            // The divider is found by position: AddRow puts it directly before the row, at index
            // i−1. The i > 0 check covers a row that is the first child.
            var i = row.Parent.Controls.GetChildIndex(row);
            if (i > 0 && Equals(row.Parent.Controls[i - 1].Tag, DividerTag)) row.Parent.Controls[i - 1].Visible = have;
        }

        /// <summary>
        /// Turns a legend label into a horizontal line. When _legendItemOf has the label, the line
        /// may carry a live pill for the mapped item (a null value means text only). It falls back
        /// to a default hint when the label text is empty, and it is tracked in _legendLines so it
        /// hides with team mode. Otherwise it builds a sample pill beside the label text with the
        /// shared marker stripped.
        /// </summary>
        private Control MakeLegendLine(Label legend)
        {
            string pillItem; _legendItemOf.TryGetValue(legend, out pillItem);
            // ContainsKey is also needed because TryGetValue gives null both for a missing key and
            // for a key mapped to null; a key mapped to null still counts.
            var hasPiece = pillItem != null || _legendItemOf.ContainsKey(legend);
            if (hasPiece)
            {
                var legendText = legend.Text;
                if (string.IsNullOrEmpty(legendText))
                    legendText = L.T("اضغط على الشارة بجانب أي إعداد لتختار: مشترك مع الفريق أو خاص بهذا الجهاز.");
                var fp = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Tag = LegendTag, Margin = new Padding(0, 0, 0, 14) };
                if (pillItem != null) fp.Controls.Add(MakePillWithMargin(pillItem));
                // The 480 width cap holds only until LayoutCardSection sets the real width from
                // the page.
                fp.Controls.Add(new Label { Text = legendText, AutoSize = true, Tag = NoteTag, Margin = new Padding(0, 3, 0, 0), MaximumSize = new Size(480, 0) });
                fp.Visible = _teamOnInForm;
                _legendLines.Add(fp);
                return fp;
            }
            bool crossed;
            var legendText2 = StripShared(legend.Text, out crossed);
            // Exactly one known legend text is swapped for a shorter localized wording; any other
            // text passes through unchanged.
            if (legendText2 == L.T("= مشترك مع كل أجهزة الفريق (تغييره هنا يغيّره عند الجميع)"))
                legendText2 = L.T("= تغييره هنا يغيّره عند كل أجهزة الفريق");
            var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Tag = LegendTag, Margin = new Padding(0, 0, 0, 14) };
            // This pill has no Item and is not added to _pills, so RefreshPills never updates it;
            // it only illustrates the pill's look.
            var pill = new SharedPill { Margin = new Padding(0, 2, 8, 0) };
            pill.FitToText();
            var tail = new Label { Text = legendText2, AutoSize = true, Tag = NoteTag, Margin = new Padding(0, 2, 0, 0), MaximumSize = new Size(480, 0) };
            line.Controls.Add(pill);
            line.Controls.Add(tail);
            return line;
        }

        /// <summary>
        /// Same as MakePill plus a right margin of 8. LayoutCardSection counts that margin when it
        /// reserves space beside the legend text.
        /// </summary>
        private SharedPill MakePillWithMargin(string item)
        {
            var p = MakePill(item);
            p.Margin = new Padding(0, 2, 8, 0);
            return p;
        }

        /// <summary>
        /// Wraps caption and field in a SettingsRow after removing the shared marker and trailing
        /// colon from the caption. Compact rows get a minimum height of 32. A pill is added only
        /// when owner is a key in _sharedItemOf; FillContainer passes the toggle itself or the
        /// caption label as owner.
        /// </summary>
        private SettingsRow MakeRow(Label caption, Control field, bool compact, Control owner)
        {
            bool crossed;
            caption.Text = StripColon(StripShared(caption.Text, out crossed));
            var row = new SettingsRow(caption, field);
            if (compact) row.MinRowHeight = 32;
            string item;
            if (owner != null && _sharedItemOf.TryGetValue(owner, out item))
            {
                row.Pill = MakePill(item);
                row.Controls.Add(row.Pill);
            }
            return row;
        }

        /// <summary>rebuilds a section page as cards (original panel order),
        /// keeping each control's visibility.</summary>
        private void CardifySection(FlowLayoutPanel p, string key)
        {
            // Visibility is recorded before the controls are moved, so each one's own setting can
            // be reapplied to the rows built from it.
            var items = p.Controls.Cast<Control>().ToList();
            var visible = items.ToDictionary(c => c, c => c.Visible);
            p.SuspendLayout(); p.Controls.Clear();
            p.Padding = new Padding(2, 2, 2, 12);
            int n = 0;
            // The first control is taken as the page header only if it is a header row whose key
            // matches this section. MakePageTitle then reuses it, and n = 1 skips it so it does
            // not land in a card.
            var header = items.Count > 0 && IsHeaderRow(items[0])
                && HeaderKey(items[0]) == key
                ? (FlowLayoutPanel)items[0] : null;
            if (header != null) n = 1;
            p.Controls.Add(MakePageTitle(key, header));
            var subtitle = MakeSubtitle(key);
            if (subtitle != null) p.Controls.Add(subtitle);
            // topLevel lets legend labels and header rows open lines and cards. compact false puts
            // dividers between rows.
            FillContainer(p, items.Skip(n).ToList(), visible, true, false);
            // ResumeLayout(false) skips an immediate layout; sizing happens in relayout, which
            // runs on Resize and from RefreshPills.
            p.ResumeLayout(false);
            Action relayout = () => LayoutCardSection(p);
            _sectionRelayout[p] = relayout;
            p.Resize += (s, e) => relayout();
            ApplyDarkScrollbars(p);
        }

        /// <summary>Moves the items into target: at top level, legend labels become legend
        /// lines and header rows start new cards; toggles and caption + field pairs become
        /// rows; notes are restyled; top-down groups with inputs are filled recursively.</summary>
        private void FillContainer(Control target, List<Control> items, Dictionary<Control, bool> visible, bool topLevel, bool compact)
        {
            // At top level no card exists until a header row or the first ungrouped control needs
            // one; in a nested call the target itself is the card.
            Control card = topLevel ? null : target;
            for (var i = 0; i < items.Count; i++)
            {
                var c = items[i];
                // A control missing from the map counts as shown.
                var keep = visible.ContainsKey(c) ? visible[c] : true;
                if (topLevel && c is Label && Equals(c.Tag, LegendTag))
                {
                    if (keep) target.Controls.Add(MakeLegendLine((Label)c));
                    continue;
                }
                if (IsHeaderRow(c))
                {
                    // Only at top level does a header row open a new card; nested, it joins the
                    // current container. Because AddRow checks the last child, no divider follows
                    // directly after a header.
                    if (topLevel) { card = new SettingsCard(); target.Controls.Add(card); }
                    StyleCardHeader(c); card.Controls.Add(c);
                    continue;
                }
                // Note labels that come before any card stay loose above the cards as page intro
                // text, with 12 pixels below.
                if (topLevel && card == null && IsNoteLabel(c))
                {
                    c.Tag = NoteTag; c.Margin = new Padding(0, 0, 0, 12); target.Controls.Add(c);
                    continue;
                }
                if (card == null) { card = new SettingsCard(); target.Controls.Add(card); }
                // A toggle carries its caption in its own Text, so a caption label is made from
                // it. UseMnemonic false keeps '&' literal, and the toggle is the owner used for
                // the pill lookup.
                if (c is TelmeTor.Controls.ToggleCheckBox)
                {
                    var cap = new Label { Text = c.Text, UseMnemonic = false };
                    var row = MakeRow(cap, c, compact, c);
                    AddRow(card, row, keep, compact);
                }
                else if (c is Label && !IsNoteLabel(c) && i + 1 < items.Count && IsRowField(items[i + 1]))
                {
                    // A caption followed by a field forms one row and consumes the field (i++).
                    // Both are forced visible inside the row, and the row itself shows only if
                    // both were visible; for example, a hidden field hides its whole row.
                    var f = items[i + 1];
                    var hasF = visible.ContainsKey(f) ? visible[f] : true;
                    c.Visible = true; f.Visible = true;
                    var row = MakeRow((Label)c, f, compact, c);
                    AddRow(card, row, hasF && keep, compact);
                    i++;
                }
                else if (IsNoteLabel(c))
                {
                    c.Tag = NoteTag;
                    // A specific symbol marker inside note text is replaced by the localized
                    // shared-with-team phrase in guillemets.
                    if (c.Text.Contains("\uD83D\uDD17")) c.Text = c.Text.Replace("\uD83D\uDD17", "«" + L.T("مشترك مع الفريق") + "»");
                    c.Margin = new Padding(0, 0, 0, 8);
                    c.Font = new Font("Segoe UI", 9.5F);
                    card.Controls.Add(c);
                }
                else
                {
                    var fp = c as FlowLayoutPanel;
                    // Top-down flow panels that contain inputs are rebuilt in place as groups.
                    // GroupTag lets LayoutInner size them, and their children are filled
                    // compactly, without dividers and with shorter rows.
                    if (fp != null && fp.FlowDirection == FlowDirection.TopDown && HasInputs(fp))
                    {
                        var cch = fp.Controls.Cast<Control>().ToList();
                        // A child's Visible reads false while its parent is hidden, so the panel
                        // is shown briefly while the map is captured, then set back to keep.
                        fp.Visible = true;
                        var fv = cch.ToDictionary(x => x, x => x.Visible);
                        fp.Visible = keep;
                        fp.SuspendLayout(); fp.Controls.Clear();
                        fp.Tag = GroupTag; fp.Margin = Padding.Empty; fp.Padding = Padding.Empty;
                        FillContainer(fp, cch, fv, false, true);
                        fp.ResumeLayout(false);
                        card.Controls.Add(fp);
                        continue;
                    }
                    // A bold label with a top margin under 8 is treated as a subheading and gets
                    // 10 pixels above and 4 below.
                    if (c is Label && c.Font != null && c.Font.Bold && c.Margin.Top < 8)
                        c.Margin = new Padding(0, 10, 0, 4);
                    card.Controls.Add(c);
                }
            }
        }

        /// <summary>Adds a row to a card; a divider goes before it unless the card is empty,
        /// its last item is a header row, or the list is compact.</summary>
        private static void AddRow(Control card, SettingsRow row, bool visible, bool compact)
        {
            // Example: a card holding [header] takes the row with no divider, and a card holding
            // [header, row] gets a divider before the next row. The divider's visibility matches
            // the row, so a hidden row leaves no stray line.
            if (!compact && card.Controls.Count > 0 && !IsHeaderRow(card.Controls[card.Controls.Count - 1]))
            {
                var div = MakeDivider();
                div.Visible = visible;
                card.Controls.Add(div);
            }
            row.Visible = visible;
            card.Controls.Add(row);
        }

        /// <summary>Gives every card the same width (inner = width − padding − scrollbar),
        /// fits legend labels beside their pills and limits loose labels to that width,
        /// then corrects the scroll extent.</summary>
        private void LayoutCardSection(FlowLayoutPanel p)
        {
            // Skips the pass while the panel has no width yet, so cards are not pinned to the
            // minimum.
            if (p.ClientSize.Width <= 0) return;
            // Example: with a client width of 700, padding of 2+2, a 17-pixel scrollbar and S(6)
            // giving 6, inner = 700 − 4 − 17 − 6 = 673. The next line raises it to at least
            // S(320).
            var inner = p.ClientSize.Width - p.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - DpiHelper.S(6);
            inner = Math.Max(DpiHelper.S(320), inner);
            p.SuspendLayout();
            foreach (Control c in p.Controls)
            {
                var card = c as SettingsCard;
                if (card != null)
                {
                    // Equal minimum and maximum widths pin the width, while the 0 height leaves
                    // the card free to grow to its content.
                    card.MinimumSize = new Size(inner, 0);
                    card.MaximumSize = new Size(inner, 0);
                    LayoutInner(card, inner - card.Padding.Horizontal);
                }
                else if (Equals(c.Tag, LegendTag))
                {
                    // Each pill is refit to its text, and its width plus margins is reserved; the
                    // label beside it wraps in the remaining width, never below S(120).
                    var reserve = 0;
                    foreach (Control ch in c.Controls)
                        if (ch is SharedPill) { ((SharedPill)ch).FitToText(); reserve = ch.Width + ch.Margin.Horizontal; }
                    foreach (Control ch in c.Controls)
                        if (ch is Label) ((Label)ch).MaximumSize = new Size(Math.Max(DpiHelper.S(120), inner - reserve - DpiHelper.S(4)), 0);
                }
                else if (c is Label) ((Label)c).MaximumSize = new Size(inner, 0);
            }
            // ResumeLayout(true) lays out now, so child bounds are current before
            // ResetScrollExtent measures them.
            p.ResumeLayout(true);
            ResetScrollExtent(p);
        }

        /// <summary>When the panel's display rectangle is taller than its visible content,
        /// toggles AutoScroll to re-measure the extent and keeps the scroll position in range.</summary>
        private void ResetScrollExtent(ScrollableControl p)
        {
            // _fixingScroll blocks re-entry, because toggling AutoScroll relays out the panel and
            // can bring the code back here. Nothing is done without a handle or with AutoScroll
            // off.
            if (_fixingScroll || p == null || !p.IsHandleCreated || !p.AutoScroll) return;
            // AutoScrollPosition.Y is negative when scrolled, so pos is the scroll offset. Adding
            // it to child bottoms turns client coordinates into content coordinates.
            var pos = -p.AutoScrollPosition.Y;
            var bottom = 0;
            foreach (Control ch in p.Controls)
                if (ch.Visible) bottom = Math.Max(bottom, ch.Bottom + ch.Margin.Bottom + pos);
            bottom += p.Padding.Bottom;
            // Acts only when the display area is more than 2 pixels taller than both the content
            // and the client area. Example: display 1500, bottom 1200, client 600 triggers a
            // reset; display 1201 does not.
            if (p.DisplayRectangle.Height <= Math.Max(bottom, p.ClientSize.Height) + 2) return;
            _fixingScroll = true;
            try
            {
                p.AutoScroll = false;
                p.AutoScroll = true;
                var maxPos = Math.Max(0, bottom - p.ClientSize.Height);
                // The old offset is clamped to the new range: pos 900, bottom 1200, client 600
                // give maxPos 600, so scrolling lands at 600.
                p.AutoScrollPosition = new Point(0, Math.Min(pos, maxPos));
                AppLog.Info("SettingsDiag: scroll extent reset → display=" + p.DisplayRectangle.Height + " bottom=" + bottom);
            }
            catch { }
            finally { _fixingScroll = false; }
        }

        /// <summary>
        /// Recursively sizes a card's children to the inner width. Pause grid rows get the width
        /// and re-lay their cells, and SettingsRows lay themselves out. Dividers stretch to the
        /// width, and groups are pinned to it and recursed with their padding removed. AutoSize
        /// labels wrap at the width minus their margin, never below S(120).
        /// </summary>
        private static void LayoutInner(Control box, int inner)
        {
            foreach (Control c in box.Controls)
            {
                if (c is PauseGridRow) { if (c.Width != inner) c.Width = inner; ((PauseGridRow)c).LayoutCells(); }
                else
                {
                    var row = c as SettingsRow;
                    if (row != null) row.LayoutRow(inner);
                    else if (Equals(c.Tag, DividerTag)) c.Width = inner;
                    else if (Equals(c.Tag, GroupTag))
                    {
                        c.MinimumSize = new Size(inner, 0); c.MaximumSize = new Size(inner, 0);
                        LayoutInner(c, inner - c.Padding.Horizontal);
                    }
                    else { var lb = c as Label; if (lb != null && lb.AutoSize) lb.MaximumSize = new Size(Math.Max(DpiHelper.S(120), inner - lb.Margin.Horizontal), 0); }
                }
            }
        }

        /// <summary>Styles a list page: title and subtitle, note labels, the page's first
        /// card rebuilt into rows with a gap panel, and the pause page's cards.</summary>
        private void StyleListPage(Panel p, string key)
        {
            // This page uses docking, so order among children decides placement. The subtitle is
            // inserted at the title's index instead of being appended.
            p.Padding = new Padding(2, 2, 2, 8);
            var title = p.Controls.Cast<Control>().FirstOrDefault(c => IsHeaderRow(c)) as FlowLayoutPanel;
            if (title != null)
            {
                MakePageTitle(key, title);
                title.Height = 44;
                var sub = MakeSubtitle(key);
                if (sub != null) { sub.AutoSize = false; sub.Dock = DockStyle.Top; sub.Height = 34; p.Controls.Add(sub); p.Controls.SetChildIndex(sub, p.Controls.GetChildIndex(title)); }
            }
            foreach (Control c in p.Controls) if (IsNoteLabel(c)) { c.Tag = NoteTag; c.Font = new Font("Segoe UI", 9.5F); }
            // Only the first card is rebuilt, as a nested fill: dividers are kept, but legend
            // lines and new cards are not created.
            var card = p.Controls.OfType<SettingsCard>().FirstOrDefault();
            if (card != null)
            {
                var items = card.Controls.Cast<Control>().ToList();
                var vis = items.ToDictionary(c => c, c => c.Visible);
                card.SuspendLayout(); card.Controls.Clear();
                FillContainer(card, items, vis, false, false);
                card.ResumeLayout(false);
                // A bottom-docked 14-pixel spacer is inserted at the card's index to separate it
                // from what docks after it.
                var gap = new Panel { Dock = DockStyle.Bottom, Height = 14, Tag = "gap" };
                p.Controls.Add(gap); p.Controls.SetChildIndex(gap, p.Controls.GetChildIndex(card));
                // The docked card's width comes from the parent, so relayout reads card.Width
                // instead of computing it as LayoutCardSection does.
                Action relayout = () => { if (card.Width > 0) { card.SuspendLayout(); LayoutInner(card, card.Width - card.Padding.Horizontal); card.ResumeLayout(true); } };
                _sectionRelayout[p] = relayout;
                p.Resize += (s, e) => relayout();
            }
            // The pause page is found by PauseTabTag. Each of its cards is rebuilt, and the page's
            // visibility follows _svcPauseTab after ApplyPauseSubTab runs.
            var pausePage = p.Controls.OfType<FlowLayoutPanel>().FirstOrDefault(x => Equals(x.Tag, PauseTabTag));
            if (pausePage != null)
            {
                pausePage.Padding = new Padding(2, 2, 2, 12);
                foreach (var box in pausePage.Controls.OfType<SettingsCard>().ToList())
                {
                    var items = box.Controls.Cast<Control>().ToList();
                    var vis = items.ToDictionary(c => c, c => c.Visible);
                    box.SuspendLayout(); box.Controls.Clear();
                    FillContainer(box, items, vis, false, false);
                    box.ResumeLayout(false);
                }
                ApplyPauseSubTab();
                pausePage.Visible = _svcPauseTab;
                Action pRelayout = () => LayoutCardSection(pausePage);
                // Stored under the list page p, the key that RefreshPills iterates through
                // _sectionRelayout.
                _sectionRelayout[p] = pRelayout;
                pausePage.Resize += (s, e) => pRelayout();
            }
            // Dark scrollbars are applied to the direct children of p only.
            foreach (Control c in p.Controls) ApplyDarkScrollbars(c);
        }

        /// <summary>applies the redesign's palette colors tree-wide.</summary>
        private void ApplyRedesignColors()
        {
            // RecolorTree skips combo boxes and TimeUpDown clocks, so RecolorCombos and the loop
            // below color them separately. Pause rows are synced last, after the palette is
            // applied.
            var t = ThemeManager.Current;
            var back = SettingsPalette.PageBack(t);
            _content.BackColor = back;
            foreach (var p in _sections) RecolorTree(p, back, t);
            foreach (var p in _sections) RecolorCombos(p, t);
            StyleServicesTabs();
            foreach (var clk in new TimeUpDown[] { dtpDndStart, dtpDndEnd })
                if (clk != null) { clk.BackColor = t.InputBack; clk.ForeColor = t.InputFore; }
            SyncAllPauseRows();
        }

        /// <summary>themed comboboxes (the frame uses the palette colors).</summary>
        private void RecolorCombos(Control parent, Theme t)
        {
            // Walks the whole tree. The focus color uses the team accent while _teamMode is set,
            // and the border blends the card border toward the input text color with weight 0.15.
            foreach (Control c in parent.Controls)
            {
                var cb = c as ThemedComboBox;
                if (cb != null)
                {
                    cb.BackColor = t.InputBack; cb.ForeColor = t.InputFore;
                    cb.BorderColor = ThemeManager.MixColors(SettingsPalette.CardBorder(t), t.InputFore, 0.15f);
                    cb.FocusColor = _teamMode ? SettingsPalette.TeamAccent(t) : SettingsPalette.Accent(t);
                    cb.ArrowColor = SettingsPalette.Muted(t);
                }
                if (c.HasChildren) RecolorCombos(c, t);
            }
        }

        /// <summary>
        /// Sets the background through the tree. Inputs and buttons are skipped along with their
        /// children. A card recurses with its own card color, so its contents match the card rather
        /// than the page. Toggles and pills take palette colors and are not recursed.
        /// </summary>
        private static void RecolorTree(Control parent, Color back, Theme t)
        {
            parent.BackColor = back;
            foreach (Control c in parent.Controls)
            {
                if (c is TextBox || c is ComboBox || c is ListBox || c is NumericUpDown || c is DateTimePicker || c is TimeUpDown || c is Button) continue;
                var card = c as SettingsCard;
                if (card != null) { card.CardBack = SettingsPalette.CardBack(t); card.BorderColor = SettingsPalette.CardBorder(t); RecolorTree(card, card.CardBack, t); continue; }
                var tog = c as ToggleCheckBox;
                if (tog != null) { tog.BackColor = back; tog.OnColor = SettingsPalette.Accent(t); tog.OffColor = SettingsPalette.ToggleOff(t); continue; }
                var pill = c as SharedPill;
                if (pill != null) { pill.BackColor = back; pill.PillBack = SettingsPalette.PillBack(t); pill.PillFore = SettingsPalette.PillFore(t); continue; }
                if (Equals(c.Tag, DividerTag)) { c.BackColor = SettingsPalette.CardBorder(t); continue; }
                if (c is Label)
                {
                    // Note and subtitle labels are muted, and labels directly inside a SettingsRow
                    // use the dialog text color; any other label keeps its text color.
                    if (Equals(c.Tag, NoteTag) || Equals(c.Tag, SubtitleTag)) c.ForeColor = SettingsPalette.Muted(t);
                    else if (parent is SettingsRow) c.ForeColor = t.DialogFore;
                }
                var link = c as LinkLabel;
                if (link != null)
                {
                    // One fixed link color per light or dark theme, used for all three link states
                    // so visited links look the same.
                    link.LinkColor = t.IsDark ? Color.FromArgb(125, 180, 255) : Color.FromArgb(29, 78, 216);
                    link.ActiveLinkColor = link.LinkColor;
                    link.VisitedLinkColor = link.LinkColor;
                }
                // Every remaining control, labels included, takes the parent's background.
                c.BackColor = back;
                if (c.HasChildren) RecolorTree(c, back, t);
            }
        }

        /// <summary>Gives a scrollable control or list box dark scrollbars while the dark theme is active.</summary>
        private static void ApplyDarkScrollbars(Control c)
        {
            // Takes effect only when the dark theme is active at call time; nothing here undoes it
            // if the theme later turns light.
            if (c == null || !ThemeManager.Current.IsDark) return;
            if (!(c is ScrollableControl) && !(c is ListBox)) return;
            // SetWindowTheme needs the window handle, so a control without one is themed when
            // HandleCreated fires. Failures are ignored.
            EventHandler apply = (s, e) =>
            {
                try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { }
            };
            if (c.IsHandleCreated) apply(c, EventArgs.Empty);
            else c.HandleCreated += apply;
        }
    }
}
