/*
 * Builds the settings dialog's owner-drawn tables, its right-hand button columns and the account,
 * security and about pages, plus helpers that recognise and restyle controls on those pages. The
 * workspace and service callbacks handed to MakeTable read the current _settings.Workspaces and
 * _services each time a row is painted or hovered, so changes to those lists appear on the next
 * repaint. Service icons are rendered once for each distinct combination of id, path, colour and
 * name, and are kept in _iconCache. The page builders store the controls they create in form
 * fields such as chkLock, txtPassword and _btnInstallUpdate, so those fields are only set once the
 * page has been built. The styling helpers find header rows, notes, subtitles and dividers by
 * their Tag values.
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
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Produces the four cells of a workspace row: the name, the member-service count, the
        /// member names joined with the L.T separator (or a dash when there are none), and the
        /// ScopeText result. An index out of range returns an empty array instead of throwing, and
        /// a null Workspaces list behaves as an empty one. For example, a workspace holding
        /// services A and B gives the name, "2", A and B joined by the separator, and the scope
        /// text.
        /// </summary>
        private string[] WorkspaceCells(int i)
        {
            var wss = _settings.Workspaces ?? new List<WorkspaceItem>();
            if (i < 0 || i >= wss.Count) return new string[0];
            var w = wss[i];
            var svcs = _services.Where(x => x.InWorkspace(w.Id)).Select(x => x.Name).ToList();
            return new[] { w.Name ?? "", svcs.Count.ToString(), svcs.Count == 0 ? "—" : string.Join(L.T("، "), svcs), ScopeText(w.LocalOnly, "workspaces") };
        }

        /// <summary>
        /// Returns one bulleted line per member service, or a localised message when the workspace
        /// is empty. For an out-of-range row it returns null, and MakeTable's hover handler hides
        /// the tooltip in that case.
        /// </summary>
        private string WorkspaceTip(int i)
        {
            var wss = _settings.Workspaces ?? new List<WorkspaceItem>();
            if (i < 0 || i >= wss.Count) return null;
            var svcs = _services.Where(x => x.InWorkspace(wss[i].Id)).Select(x => "• " + x.Name).ToList();
            return svcs.Any() ? string.Join("\n", svcs) : L.T("لا توجد خدمات في هذا القسم.");
        }

        private IList<KeyValuePair<Image, string>> ServiceChips(int row, int col)
        {
            // Only column 0 of the services table carries a chip, made of the service icon and its
            // name. Every other column, and any row outside _services, yields null.
            if (col != 0 || row < 0 || row >= _services.Count) return null;
            var svc = _services[row];
            return new[] { new KeyValuePair<Image, string>(ServiceIcon(svc), svc.Name ?? "") };
        }

        private IList<KeyValuePair<Image, string>> WorkspaceChips(int row, int col)
        {
            var wss = _settings.Workspaces ?? new List<WorkspaceItem>();
            // Column 2 is the member-list column from WorkspaceCells, so that column is drawn as
            // one icon chip per member service instead of plain joined text.
            if (col != 2 || row < 0 || row >= wss.Count) return null;
            string id = wss[row].Id;
            return _services.Where(x => x.InWorkspace(id))
                .Select(x => new KeyValuePair<Image, string>(ServiceIcon(x), x.Name ?? "")).ToList();
        }

        /// <summary>
        /// Returns a square bitmap whose side is the DPI-scaled 40. It draws the service's icon
        /// file scaled to fill the square, or, when no readable file exists, a circle in the
        /// service colour with a white initial.
        /// </summary>
        private Image ServiceIcon(ServiceItem s)
        {
            string path = null;
            // If resolving the path throws, the error is swallowed and path stays null, which
            // sends drawing to the letter fallback.
            try { path = IconStore.ResolveIconPath(s); } catch { }
            // The key holds the resolved path, colour and name, so changing any of them renders a
            // fresh bitmap; the earlier bitmap remains in the cache.
            string key = s.Id + "|" + path + "|" + s.ColorHex + "|" + s.Name;
            // A cached bitmap is returned to every caller that asks for it, so disposing it in one
            // place would break the others.
            if (_iconCache.TryGetValue(key, out var cached)) return cached;

            int size = DpiHelper.S(40);
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                bool drawn = false;
                try
                {
                    // A missing file, or one that Image.FromStream cannot decode, leaves drawn
                    // false because the catch below swallows the error.
                    if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
                    {
                        // عبر الذاكرة لئلا يبقى ملف الصورة مقفلاً
                        using (var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(path)))
                        using (var img = Image.FromStream(ms))
                        {
                            g.DrawImage(img, 0, 0, size, size);
                            drawn = true;
                        }
                    }
                }
                catch { }
                if (!drawn)
                {
                    using (var brush = new SolidBrush(s.GetColor()))
                        g.FillEllipse(brush, 0, 0, size - 1, size - 1);
                    // A null or empty name shows "?". Otherwise only the first character is used,
                    // upper-cased with the invariant culture.
                    string lbl = string.IsNullOrEmpty(s.Name) ? "?" : s.Name.Substring(0, 1).ToUpperInvariant();
                    // The font height is 32% of the side, so at 40 pixels the letter is about 12.8
                    // pixels tall and scales with DPI along with the bitmap.
                    using (var font = new Font("Segoe UI", size * 0.32f, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(lbl, font, Brushes.White, new RectangleF(0, 0, size, size), sf);
                }
            }
            _iconCache[key] = bmp;
            return bmp;
        }

        /// <summary>
        /// جدول ليس بداخله تمرير أفقي، فعنوانه وصفوفه في وحدة واحدة ولا تنزاح الأعمدة عن بعضها.
        /// الأعمدة مرسومة يدوياً، وتفاصيل الصف الكاملة في tip.
        /// </summary>
        private Panel MakeTable(ListBox lst, string[] titles, float[] widths, Func<int, string[]> cells, Func<int, string> tip)
        {
            return MakeTable(lst, titles, widths, cells, tip, null);
        }

        /// <summary>
        /// The list items only supply the row count and the selection; every cell's text comes from
        /// cells. The cells, tip and chips callbacks run on every paint or hover, so they must be
        /// cheap and must handle whatever indices the list currently has.
        /// </summary>
        private Panel MakeTable(ListBox lst, string[] titles, float[] widths, Func<int, string[]> cells, Func<int, string> tip,
            Func<int, int, IList<KeyValuePair<Image, string>>> chips)
        {
            var wrap = new Panel { Dock = DockStyle.Fill };
            var header = new TableHeader
            {
                Dock = DockStyle.Top, Height = 30,
                Titles = titles, Widths = widths,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            };

            lst.DrawMode = DrawMode.OwnerDrawFixed;
            // Rows are 1.75 times the font line height; a 16-pixel font gives 28-pixel rows.
            lst.ItemHeight = (int)(lst.Font.Height * 1.75f);
            lst.DrawItem += (s, e) =>
            {
                // DrawItem can be raised with index -1, for example on an empty list, and then
                // there is no row to draw.
                if (e.Index < 0) return;
                var th = ThemeManager.Current;
                bool sel = (e.State & DrawItemState.Selected) != 0;
                var bg = sel ? SettingsPalette.Accent(th) : lst.BackColor;
                var ink = sel ? Color.White : lst.ForeColor;
                var sub = sel ? Color.FromArgb(225, 235, 255) : SettingsPalette.Muted(th);
                // The alternate-row colour blends the background toward white in dark themes and
                // toward black in light ones, by 0.08. It is recomputed on every draw, so a theme
                // switch shows on the next repaint.
                var altBg = ThemeManager.MixColors(lst.BackColor,
                    th.IsDark ? Color.White : Color.Black, 0.08f);
                // The index is copied to a local so the chip lambda passed to DrawRow is bound to
                // this row. When chips is null, a null delegate is passed instead.
                int row = e.Index;
                TableHeader.DrawRow(e.Graphics, e.Bounds, cells(e.Index), widths, lst.Font, bg, ink, sub, altBg,
                    chips == null ? (Func<int, IList<KeyValuePair<Image, string>>>)null : col => chips(row, col));
            };
            // يُعاد الرسم بعد تغيّر الحجم.
            lst.Resize += (s, e) => lst.Invalidate();

            if (tip != null)
            {
                // tip لكل صف بزمن عرض طويل.
                var tt = new ToolTip { InitialDelay = 300, AutoPopDelay = 20000 };
                // IndexFromPoint returns -1 over empty space and never -2, so the first move
                // always evaluates. Later moves inside the same row return early, which stops the
                // tooltip from being re-shown and flickering.
                int last = -2;
                lst.MouseMove += (s, e) =>
                {
                    int idx = lst.IndexFromPoint(e.Location);
                    if (idx == last) return;
                    last = idx;
                    string text = idx >= 0 ? tip(idx) : null;
                    // Null or empty tip text hides the tooltip. Otherwise it is shown 16 pixels
                    // right of and 18 pixels below the pointer for 20 seconds.
                    if (string.IsNullOrEmpty(text)) tt.Hide(lst);
                    else tt.Show(text, lst, e.X + 16, e.Y + 18, 20000);
                };
                // Resetting last when the pointer leaves makes re-entering the same row show its
                // tooltip again.
                lst.MouseLeave += (s, e) => { last = -2; tt.Hide(lst); };
                // The ToolTip is not owned by any container, so it is disposed together with the
                // list.
                lst.Disposed += (s, e) => tt.Dispose();
            }

            // WinForms lays out docked controls starting from the last one added, so the
            // top-docked header, added after the list, claims its strip first.
            wrap.Controls.Add(lst);
            wrap.Controls.Add(header);
            return wrap;
        }

        private static Button MakeSideButton(string text, EventHandler onClick)
        {
            // A fixed 115×34 button with an 8-pixel gap below. Passing a null onClick attaches no
            // handler.
            var btn = new Button
            {
                Text = text,
                Size = new Size(115, 34),
                Margin = new Padding(0, 0, 0, 8),
            };
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// A right-docked column holding an up/down pair, then Add, Edit and Delete, then a More
        /// button only when extra actions are given. The five main actions are called directly on
        /// click, so none of them may be null.
        /// </summary>
        private static FlowLayoutPanel MakeSidePanel(Action up, Action down, Action add, Action edit, Action delete,
            params KeyValuePair<string, Action>[] more)
        {
            var p = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, Width = 130,
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = new Padding(10, 0, 0, 0),
            };
            // ▲▼ جنباً إلى جنب.
            var pair = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Size = new Size(115, 34), Margin = new Padding(0, 0, 0, 8),
                Padding = Padding.Empty,
            };
            // Two 54-pixel buttons plus the 7-pixel gap fill the 115-pixel row, matching the width
            // of the other side buttons.
            var bUp = new Button { Text = "▲", Size = new Size(54, 34), Margin = new Padding(0, 0, 7, 0) };
            var bDown = new Button { Text = "▼", Size = new Size(54, 34), Margin = Padding.Empty };
            bUp.Click += (s, e) => up();
            bDown.Click += (s, e) => down();
            // أسهم واضحة وشرح عند الإيقاف عند كل زر.
            var tip = new ToolTip { InitialDelay = 300 };
            tip.SetToolTip(bUp, L.T("▲ أعلى"));
            tip.SetToolTip(bDown, L.T("▼ أسفل"));
            // The tooltip, and later the menu, are disposed when the panel is disposed, because
            // nothing else owns them.
            p.Disposed += (s, e) => tip.Dispose();
            pair.Controls.Add(bUp);
            pair.Controls.Add(bDown);
            p.Controls.Add(pair);
            p.Controls.Add(MakeSideButton(L.T("إضافة"), (s, e) => add()));
            p.Controls.Add(MakeSideButton(L.T("تعديل"), (s, e) => edit()));
            p.Controls.Add(MakeSideButton(L.T("حذف"), (s, e) => delete()));
            if (more != null && more.Length > 0)
            {
                // "المزيد" قائمة منسدلة.
                var menu = new ContextMenuStrip { RightToLeft = L.RightToLeft };
                foreach (var kv in more)
                {
                    var act = kv.Value;
                    // Each item uses its pair's key as its text exactly as given, and invokes that
                    // pair's own action.
                    menu.Items.Add(kv.Key, null, (s, e) => act());
                }
                // The button is created without a handler; its click handler is attached
                // afterwards because it needs bMore itself to place the menu just below the
                // button.
                var bMore = MakeSideButton(L.T("المزيد") + " ▾", null);
                bMore.Margin = new Padding(0, 8, 0, 8);
                bMore.Click += (s, e) =>
                {
                    // داكنة كبقية القوائم — وإلا بقيت مضيئة داخل النافذة الداكنة.
                    ThemeManager.ApplyToMenu(menu, ThemeManager.Current);
                    menu.Show(bMore, new Point(0, bMore.Height));
                };
                p.Disposed += (s, e) => menu.Dispose();
                p.Controls.Add(bMore);
            }
            return p;
        }

        private Panel BuildAccount()
        {
            // The static server is assigned before the AccountPanel is constructed.
            TelmeTor.Services.AccountService.Server = _settings.AccountServer;
            var panel = NewSection();
            AddHeader(panel, "الحساب");
            panel.Controls.Add(new TelmeTor.Controls.AccountPanel());
            return panel;
        }

        /// <summary>
        /// Creates the lock, startup-lock, password and developer-mode controls from the saved
        /// settings and stores them in form fields. The two password boxes always start empty.
        /// </summary>
        private Panel BuildSecurity()
        {
            var panel = NewSection();
            AddHeader(panel, "الأمان");
            chkLock = AddCheck(panel, L.T("تفعيل قفل البرنامج بكلمة مرور"), _settings.LockEnabled);
            chkLockOnStartup = AddCheck(panel, L.T("قفل البرنامج عند التشغيل"), _settings.LockOnStartup);

            panel.Controls.Add(new Label { Text = L.T("كلمة المرور الجديدة:"), AutoSize = true, Margin = new Padding(0, 10, 0, 4) });
            txtPassword = new TextBox { UseSystemPasswordChar = true, Width = 220, Margin = new Padding(0, 0, 0, 8) };
            panel.Controls.Add(txtPassword);
            panel.Controls.Add(new Label { Text = L.T("تأكيد كلمة المرور:"), AutoSize = true, Margin = new Padding(0, 4, 0, 4) });
            txtPassword2 = new TextBox { UseSystemPasswordChar = true, Width = 220, Margin = new Padding(0, 0, 0, 8) };
            panel.Controls.Add(txtPassword2);
            // The note depends only on whether a password hash is already stored: one message when
            // there is none, another saying empty fields keep the current password.
            AddNote(panel, string.IsNullOrEmpty(_settings.PasswordHash)
                ? L.T("لم تُحدَّد كلمة مرور بعد.")
                : L.T("اترك الحقلين فارغين للإبقاء على كلمة المرور الحالية."));
            AddNote(panel, L.T("للقفل في أي وقت: Ctrl+L، أو من أيقونة Tray."));

            // رمز الاسترداد مشترك مع الفريق: تغييره هنا يغيّره عند الجميع.
            AddSharedLegend(panel, L.T("رمز الاسترداد مشترك مع الفريق: كلمة مرور جديدة على أي جهاز تغيّر رمز الاسترداد عند الجميع."), "recovery");

            AddHeader(panel, "للمطور");
            chkDeveloperMode = AddCheck(panel, L.T("تفعيل أدوات المطور داخل الخدمات (F12 و Inspect)"), _settings.DeveloperMode);
            AddNote(panel, L.T("اتركه معطّلاً على أجهزة الموظفين: أدوات المطور تسمح بقراءة بيانات الخدمات وتنفيذ كود داخلها."));

            return panel;
        }

        private Panel BuildAbout()
        {
            var panel = NewSection();
            AddHeader(panel, "حول");
            panel.Controls.Add(new BrandMark { Height = 64, Margin = new Padding(0, 2, 0, 10) });
            // الإصدار وفحص التحديثات في سطر واحد.
            var versionRow = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 2),
            };
            versionRow.Controls.Add(new Label
            {
                Text = L.F("الإصدار: {0}", Application.ProductVersion),
                AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 16, 0),
            });
            var btnCheckUpdates = new Button
            {
                Text = L.T("فحص التحديثات الآن"), AutoSize = true,
                MinimumSize = new Size(110, 28), Margin = new Padding(0),
            };
            var lblUpdateResult = new Label
            {
                AutoSize = true, MaximumSize = new Size(560, 0), Visible = false,
                Margin = new Padding(0, 4, 0, 6),
            };
            // Does nothing if no CheckUpdatesNow delegate is attached. Otherwise it disables the
            // button while awaiting and shows either the returned text or the exception message.
            // The button is re-enabled only if it has not been disposed in the meantime, and then
            // the install button is refreshed.
            btnCheckUpdates.Click += async (s, e) =>
            {
                if (CheckUpdatesNow == null) return;
                FocusCurrentNav();
                btnCheckUpdates.Enabled = false;
                lblUpdateResult.Text = L.T("جارٍ فحص التحديثات…");
                lblUpdateResult.Visible = true;
                try { lblUpdateResult.Text = await CheckUpdatesNow(); }
                catch (Exception ex) { lblUpdateResult.Text = ex.Message; }
                finally { if (!btnCheckUpdates.IsDisposed) btnCheckUpdates.Enabled = true; }
                RefreshInstallUpdateButton();
            };
            versionRow.Controls.Add(btnCheckUpdates);
            panel.Controls.Add(versionRow);
            panel.Controls.Add(lblUpdateResult);
            // The label is kept in a field so code elsewhere in the form can reach it.
            _lblUpdateResult = lblUpdateResult;

            _btnInstallUpdate = new System.Windows.Forms.Button
            {
                Text = L.T("تثبيت التحديث الآن"),
                AutoSize = true, MinimumSize = new Size(110, 28),
                Visible = false, Margin = new Padding(0, 0, 0, 8),
            };
            // The flag is set before Close so that closing code can see it. If DialogResult is
            // still None after Close, the request is withdrawn so a later close does not carry it.
            _btnInstallUpdate.Click += (s, e) =>
            {
                InstallUpdateRequested = true;
                Close();
                if (DialogResult == DialogResult.None) InstallUpdateRequested = false;
            };
            panel.Controls.Add(_btnInstallUpdate);
            // النافذة قد تُفتح بعد انتهاء فحص الخلفية — نحدّث الزر عند ظهورها أيضاً.
            Shown += (s, e) => RefreshInstallUpdateButton();
            panel.Controls.Add(new Label { Text = L.T("مسار التشغيل:"), AutoSize = true, Margin = new Padding(0, 6, 0, 4) });
            var pathRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
            var txtRunPath = new TextBox
            {
                Text = Application.ExecutablePath, ReadOnly = true, Width = 380,
                RightToLeft = RightToLeft.No,
                Margin = new Padding(0, 0, 8, 0),
            };
            var btnOpenFolder = new Button { Text = L.T("فتح المجلد"), Size = new Size(110, 28), Margin = Padding.Empty };
            // مربع المسار في منتصف زر المجلد عمودياً.
            pathRow.Layout += (s, e) =>
            {
                // Centres the text box against the button. For example, a 28-pixel button and a
                // 23-pixel box give a top margin of 2 (5/2 in integer division), and Math.Max
                // stops it going negative when the box is taller. The margin is only reassigned
                // when it changes, because setting Margin triggers another layout pass.
                int t = Math.Max(0, (btnOpenFolder.Height - txtRunPath.Height) / 2);
                if (txtRunPath.Margin.Top != t)
                    txtRunPath.Margin = new Padding(txtRunPath.Margin.Left, t, txtRunPath.Margin.Right, 0);
            };
            btnOpenFolder.Click += (s, e) =>
            {
                // explorer.exe with /select opens the folder with the executable highlighted. Any
                // failure to start it is ignored.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + Application.ExecutablePath + "\""); }
                catch { }
            };
            pathRow.Controls.Add(txtRunPath);
            pathRow.Controls.Add(btnOpenFolder);
            panel.Controls.Add(pathRow);
            // The three cases are checked in order: the install directory, then a network folder,
            // and otherwise a note that names the installed directory.
            AddNote(panel, TelmeTor.Services.UpdateManager.IsRunningFromInstallDir()
                ? L.T("✔ النسخة المثبّتة على هذا الجهاز: التحديث التلقائي يعمل.")
                : TelmeTor.Services.UpdateManager.IsRunningFromNetwork()
                    ? L.T("يعمل من مجلد الشبكة مباشرة. افتح البرنامج من الاختصار على سطح المكتب ليعمل التحديث التلقائي.")
                    : L.F("يعمل من مجلد آخر (مثل Visual Studio): التحديث التلقائي لا يعمل. النسخة المثبّتة: {0}",
                        TelmeTor.Services.UpdateManager.InstallDir));
            panel.Controls.Add(new Label { Text = L.T("طموحات — Zenvelix"), AutoSize = true, Margin = new Padding(0, 6, 0, 6) });
            return panel;
        }
        private string NavTitle(string key)
        {
            // Without a team license, the team-and-update section's navigation entry shows only
            // the update title.
            return (!_teamLicense && key == "الفريق والتحديث") ? L.T("التحديث") : L.T(key);
        }

        /// <summary>
        /// Finds the team page by its name in _sectionNames and assumes _sections uses the same
        /// indices. It returns quietly if the name is missing or the index falls outside _sections.
        /// </summary>
        private void HideTeamForStandardLicense()
        {
            int teamIndex = _sectionNames.IndexOf("الفريق والتحديث");
            if (teamIndex < 0 || teamIndex >= _sections.Count) return;
            var page = _sections[teamIndex];
            if (_statusLabel != null) _statusLabel.Visible = false;
            // التحديث أساس في Standard: نُبقي عنوانه وبطاقته، ونُخفي فقط بطاقات الفريق.
            foreach (Control row in page.Controls)
            {
                if (Equals(row.Tag, "title"))
                {
                    foreach (Control c in row.Controls)
                        if (c is Label) c.Text = L.T("التحديث");
                    // The 16-pixel bottom margin stands in for the spacing the hidden subtitle
                    // provided, which MakeSubtitle also sets to 16.
                    row.Margin = new Padding(row.Margin.Left, row.Margin.Top, row.Margin.Right, 16);
                }
                if (Equals(row.Tag, SubtitleTag)) row.Visible = false;
                // The title row is excluded because it may itself contain the team header, and
                // hiding it would hide the update title too.
                if (!Equals(row.Tag, "title") && HasHeader(row, "الفريق"))
                    row.Visible = false;
            }
        }

        private static bool HasHeader(Control c, string key)
        {
            // Searches depth-first and stops at the first matching header row found anywhere below
            // c.
            if (IsHeaderRow(c) && HeaderKey(c) == key) return true;
            foreach (Control child in c.Controls)
                if (HasHeader(child, key)) return true;
            return false;
        }

        private static bool IsHeaderRow(Control c)
        {
            string tag = c == null ? null : c.Tag as string;
            return c is FlowLayoutPanel && tag != null && tag.StartsWith(HeaderTagPrefix);
        }

        /// <summary>
        /// Assumes the Tag is a string carrying the prefix, which holds because it is only called
        /// after IsHeaderRow has returned true.
        /// </summary>
        private static string HeaderKey(Control c) { return ((string)c.Tag).Substring(HeaderTagPrefix.Length); }

        private static bool IsNoteLabel(Control c)
        {
            var l = c as Label;
            // A label counts as a note if it has NoteTag or if its text colour is plain gray.
            return l != null && (Equals(l.Tag, NoteTag) || l.ForeColor == Color.Gray);
        }

        private static bool IsRowField(Control c)
        {
            // Text boxes count as row fields only up to 260 pixels wide. The 220-pixel password
            // boxes qualify, but the 380-pixel run-path box does not.
            return c is ComboBox || c is NumericUpDown || c is DateTimePicker || c is TimeUpDown
                || (c is TextBox && c.Width <= 260);
        }

        private static bool HasInputs(Control box)
        {
            // Only direct children are checked, and the set is narrower than IsRowField:
            // DateTimePicker and TimeUpDown are not included.
            foreach (Control c in box.Controls)
                if (c is CheckBox || c is ComboBox || c is TextBox || c is NumericUpDown)
                    return true;
            return false;
        }

        private static string StripShared(string text, out bool shared)
        {
            // Null is treated as empty text. shared reports whether the prefix was present, and
            // the prefix is removed only in that case.
            text = text ?? "";
            shared = text.StartsWith(SharedMark);
            return shared ? text.Substring(SharedMark.Length) : text;
        }

        private static string StripColon(string text)
        {
            text = (text ?? "").TrimEnd();
            // Repeatedly strips ASCII and full-width colons together with trailing spaces, so
            // "Name :: " becomes "Name".
            while (text.EndsWith(":") || text.EndsWith("："))
                text = text.Substring(0, text.Length - 1).TrimEnd();
            return text;
        }

        private static FlowLayoutPanel MakePageTitle(string key, FlowLayoutPanel existing)
        {
            // Replacing the Tag with "title" means IsHeaderRow no longer recognises this row.
            // HideTeamForStandardLicense finds it by this tag instead.
            var row = existing ?? MakeHeader(key);
            row.Tag = "title";
            row.Margin = new Padding(0, 0, 0, 2);
            // الاسم أكبر من عناوين البطاقات.
            foreach (Control c in row.Controls)
            {
                if (c is Label)
                    c.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
                else
                    c.Margin = new Padding(10, 9, 0, 0);
            }
            return row;
        }

        private static Label MakeSubtitle(string key)
        {
            string text;
            // Returns null for keys that have no subtitle, so callers must check before adding the
            // result.
            if (!SectionSubtitles.TryGetValue(key, out text)) return null;
            return new Label
            {
                Text = L.T(text), AutoSize = true, Tag = SubtitleTag,
                Font = new Font("Segoe UI", 10f),
                Margin = new Padding(0, 0, 0, 16),
            };
        }

        private static void StyleCardHeader(Control headerRow)
        {
            headerRow.Margin = new Padding(0, 6, 0, 4);
            foreach (Control c in headerRow.Controls)
            {
                if (c is Label)
                    c.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
                else
                    c.Margin = new Padding(8, 2, 0, 0);
            }
        }

        private static Panel MakeDivider()
        {
            // A one-pixel-high strip that is recognised later by DividerTag.
            return new Panel { Height = 1, Width = 100, Tag = DividerTag,
                Margin = new Padding(0, 0, 0, 0) };
        }

        private void AddListPill(FlowLayoutPanel headerRow, string item)
        {
            var pill = MakePill(item);
            pill.Margin = new Padding(16, 8, 0, 0);
            pill.FitToText();
            pill.TextChanged += (s, e) => pill.FitToText();
            headerRow.Controls.Add(pill);
            // On each layout the pill is re-fitted and centred against the row's first label. For
            // example, a 30-pixel label and a 20-pixel pill give a top margin of 5. The margin is
            // only reassigned when it differs, which keeps the layout from re-triggering itself.
            headerRow.Layout += (s, e) =>
            {
                pill.FitToText();
                var first = headerRow.Controls.OfType<Label>().FirstOrDefault();
                if (first == null) return;
                int top = Math.Max(0, (first.Height - pill.Height) / 2);
                if (pill.Margin.Top != top || pill.Margin.Bottom != 0)
                    pill.Margin = new Padding(pill.Margin.Left, top, pill.Margin.Right, 0);
            };
        }
    }
}
