/*
 * Builds four parts of the settings form: the sync and update page, the spell-check page and the
 * workspace list page, plus export and import of the service list to a JSON file. The pages keep
 * their controls in form fields (txtSharedFolder, txtTeamName, chkTeamEnabled, _teamSyncChecks,
 * cmbUpdateMode, _spellStatus, lstWorkspaces) that the rest of the form reads. Edits here change
 * the in-memory _settings and _services, and import tells the user to press Save to apply them.
 * Each Build method creates its container before filling it: RefreshSpellStatus needs
 * _spellStatus, and RefreshWorkspaceList needs lstWorkspaces to exist already.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using TelmeTor.Models;
using TelmeTor.Services;
using TelmeTor.Controls;

namespace TelmeTor.Forms
{
    public partial class SettingsForm : Form
    {
        private Panel BuildSyncUpdate()
        {
            var p = NewSection();
            // A MaximumSize height of 0 means no height limit, so AutoSize wraps the text at 480
            // pixels instead of widening the section.
            _statusLabel = new Label { AutoSize = true, MaximumSize = new Size(480, 0), ForeColor = Color.Gray, Margin = new Padding(0, 0, 0, 12) };
            p.Controls.Add(_statusLabel);

            AddHeader(p, "مجلد البرنامج على الشبكة");
            p.Controls.Add(new Label { Text = L.T("المجلد المشترك (مصدر التحديثات وملفات الفرق):"), AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
            // A null SharedFolder shows as an empty box. RightToLeft.No keeps a UNC path in
            // left-to-right order inside the right-to-left form.
            txtSharedFolder = new TextBox { Text = _settings.SharedFolder ?? "", Width = 360, RightToLeft = RightToLeft.No };
            var browse = new Button { Text = L.T("استعراض..."), Size = new Size(100, 28), Margin = Padding.Empty };
            txtSharedFolder.Margin = new Padding(0, 0, 8, 0);
            // محاذاة عمودية: يتوسّط صندوق المسار مع الزر
            row.Layout += (s0, e0) =>
            {
                // Centres the box on the button. With a 28-pixel button and a 23-pixel box the top
                // margin is (28-23)/2 = 2. Math.Max clamps it to 0 when the box is taller.
                int off = Math.Max(0, (browse.Height - txtSharedFolder.Height) / 2);
                // Assigning only when the value differs means a layout pass that finds the margin
                // already correct changes nothing, so it doesn't request yet another layout.
                if (txtSharedFolder.Margin.Top != off)
                    txtSharedFolder.Margin = new Padding(txtSharedFolder.Margin.Left, off, txtSharedFolder.Margin.Right, 0);
            };
            browse.Click += (s, e) =>
            {
                // The dialog opens at the typed path. Only OK replaces the text, and the using
                // block disposes the dialog either way.
                using (var dlg = new FolderBrowserDialog { SelectedPath = txtSharedFolder.Text })
                    if (dlg.ShowDialog(this) == DialogResult.OK) txtSharedFolder.Text = dlg.SelectedPath;
            };
            row.Controls.Add(txtSharedFolder);
            row.Controls.Add(browse);
            p.Controls.Add(row);
            // Wraps the sample UNC path in U+202A/U+202C embedding marks so its backslashes read
            // left to right inside Arabic text. This only works if the translated string still
            // contains the path literally.
            AddNote(p, L.T("يُملأ تلقائياً عند أول تشغيل للبرنامج من مجلد الشبكة. مثال: \\\\SERVER\\TelmeTor").Replace("\\\\SERVER\\TelmeTor", "\u202A\\\\SERVER\\TelmeTor\u202C"));

            var permResult = new Label { AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(22, 4, 0, 8) };
            var permBtn = new Button { Text = L.T("فحص صلاحيات المجلد"), Size = new Size(170, 30), Margin = new Padding(0, 0, 0, 4) };
            permBtn.Click += (s, e) =>
            {
                // The trimmed path is read on the UI thread before the task starts, so the
                // background check never touches the TextBox.
                string folderToCheck = txtSharedFolder.Text.Trim();
                bool? w = null;
                // The check runs on the thread pool while the UI thread blocks for at most 5000
                // ms. After a timeout the task keeps running, but its result is ignored.
                var t = System.Threading.Tasks.Task.Run(() => UpdateManager.IsFolderWritable(folderToCheck));
                w = t.Wait(5000) ? t.Result : null; // timeout for unreachable folders
                // A null result, as after a timeout, is reported as an unreachable folder rather
                // than as readable or writable.
                if (w == null)
                {
                    permResult.ForeColor = Color.Gray;
                    permResult.Text = L.T("تعذّر الوصول إلى المجلد.");
                }
                else if (w.Value)
                {
                    // Being able to write is shown in red as a warning. Read-only access is the
                    // green case below.
                    permResult.ForeColor = Color.FromArgb(239, 68, 68);
                    permResult.Text = L.T("تحذير: هذا الجهاز يستطيع الكتابة في مجلد البرنامج. أي شخص على هذا الجهاز يستطيع نشر نسخة معدّلة تُثبَّت على كل الأجهزة. اجعل المجلد للقراءة فقط للموظفين، مع صلاحية كتابة على مجلد teams فقط.");
                }
                else
                {
                    permResult.ForeColor = Color.FromArgb(34, 197, 94);
                    permResult.Text = L.T("✓ المجلد للقراءة فقط من هذا الجهاز (هذا هو الوضع الآمن).");
                }
                // The label stays hidden until the first check, so no empty space is reserved
                // beneath the button.
                permResult.Visible = true;
            };
            p.Controls.Add(permBtn);
            permResult.Visible = false;
            p.Controls.Add(permResult);

            AddHeader(p, "الفريق");
            // The box starts checked only when TeamEnabled equals true.
            chkTeamEnabled = AddCheck(p, L.T("تفعيل ميزة الفريق (مزامنة هذا الجهاز مع أجهزة أخرى)"), _settings.TeamEnabled == true);
            // Records the control count right after the checkbox. Everything added from here
            // through the note after the sync items is later moved into teamBox.
            var teamHeaderCount = p.Controls.Count; // كل ما يضاف بعد هذا يدخل في صندوق الإعدادات
            p.Controls.Add(new Label { Text = L.T("اسم الفريق:"), AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
            txtTeamName = new ThemedComboBox { DropDownStyle = ComboBoxStyle.DropDown, Text = _settings.TeamName ?? "", Width = 260, Margin = new Padding(0, 0, 0, 8) };
            // The name list reloads each time the dropdown opens and again when the folder box
            // loses focus, each time with a different flag.
            txtTeamName.DropDown += (s, e) => LoadTeamNames(false); // تحديث عند الفتح كي تظهر الفرق المنشأة حديثاً
            txtSharedFolder.Leave += (s, e) => LoadTeamNames(true);
            p.Controls.Add(txtTeamName);
            AddNote(p, L.T("اختر فريقاً موجوداً من القائمة، أو اكتب اسماً جديداً لإنشاء فريق جديد."));
            LoadTeamNames(true);
            AddNote(p, L.T("الأجهزة التي تحمل نفس اسم الفريق تتشارك تلقائياً: الأقسام، الخدمات، الترتيب، الخيارات المتقدمة، والإعدادات المعلّمة بـ 🔗. لا تُزامَن الجلسات ولا باقي إعدادات الجهاز (القفل، واتساب على هذا الجهاز، حجم النافذة). عند الانضمام لفريق موجود تُستبدل قائمة خدمات هذا الجهاز بقائمة الفريق. اتركه فارغاً لإيقاف المزامنة."));
            // The revision note appears only after at least one team revision has been applied
            // (value above 0).
            if (_settings.TeamRevision > 0)
                AddNote(p, L.F("آخر مراجعة مطبّقة من الفريق: {0}", _settings.TeamRevision));
            p.Controls.Add(new Label { Text = L.T("ما الذي يُزامَن مع الفريق على هذا الجهاز:"), AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 8, 0, 4) });
            // Each key is used for the checkbox lookup in _teamSyncChecks, for SetSyncItem and for
            // the "chosen" test. The order here is the display order, and the values are
            // translated labels.
            var syncItems = new[] {
                new KeyValuePair<string,string>("workspaces", "الأقسام"),
                new KeyValuePair<string,string>("services", "الخدمات (القائمة والترتيب والخيارات)"),
                new KeyValuePair<string,string>("replies", "النصوص المحفوظة العامة"),
                new KeyValuePair<string,string>("theme", "الثيم"),
                new KeyValuePair<string,string>("sidebar", "مكان الشريط الجانبي"),
                new KeyValuePair<string,string>("iconSize", "حجم أيقونات الخدمات"),
                new KeyValuePair<string,string>("language", "اللغة"),
                new KeyValuePair<string,string>("startWithWindows", "التشغيل مع Windows"),
                new KeyValuePair<string,string>("startMinimized", "التشغيل مصغّراً"),
                new KeyValuePair<string,string>("minimizeToTray", "البقاء في Tray عند الإغلاق"),
                new KeyValuePair<string,string>("countryCode", "رمز الدولة الافتراضي"),
                new KeyValuePair<string,string>("prefixRules", "قواعد البادئات المحلية"),
                new KeyValuePair<string,string>("waAutoRefresh", "التحديث التلقائي لواتساب"),
                new KeyValuePair<string,string>("waHideBanner", "إخفاء رسالة Get WhatsApp for Windows"),
            new KeyValuePair<string,string>("updateMode", "طريقة تحديث البرنامج"),
                new KeyValuePair<string,string>("recovery", "رمز استرداد القفل"),
            };
            // With no saved selection, a copy of the defaults is expanded. The copy keeps
            // DefaultTeamSyncItems itself from being passed along.
            var chosen = AppSettings.ExpandTeamSyncItems(_settings.TeamSyncItems ?? new List<string>(AppSettings.DefaultTeamSyncItems));
            foreach (var it in syncItems)
            {
                var cb = AddCheck(p, L.T(it.Value), chosen.Contains(it.Key));
                cb.Margin = new Padding(0, 2, 0, 2);
                // The checkbox is stored by key so other form code can find it. Building the page
                // again replaces the stored box for each key.
                _teamSyncChecks[it.Key] = cb;
                var key = it.Key;
                // _syncingChecks blocks re-entry: if SetSyncItem changes other sync checkboxes,
                // their CheckedChanged handlers do nothing while the flag is set. The finally
                // block clears the flag even when SetSyncItem throws.
                cb.CheckedChanged += (s3, e3) => { if (!_syncingChecks) { _syncingChecks = true; try { SetSyncItem(key, ((CheckBox)s3).Checked); } finally { _syncingChecks = false; } } };
            }
            AddNote(p, L.T("البند غير المحدّد: هذا الجهاز لا يأخذ قيمته من الفريق، ولا يغيّرها عند الفريق."));
            // نقل عناصر الفريق إلى صندوق يُخفى عند تعطيل الفريق
            var teamBox = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };
            // Removing the control at teamHeaderCount shifts the next one into that index, so the
            // loop moves controls in their original order. With a count of 12 and 40 controls, it
            // runs 28 times, always taking index 12.
            while (p.Controls.Count > teamHeaderCount)
            {
                var ctl = p.Controls[teamHeaderCount];
                p.Controls.Remove(ctl);
                teamBox.Controls.Add(ctl);
            }
            p.Controls.Add(teamBox);
            // The box starts with the checkbox state. The handler below keeps the two in step.
            teamBox.Visible = chkTeamEnabled.Checked;
            chkTeamEnabled.CheckedChanged += (s2, e2) => { teamBox.Visible = chkTeamEnabled.Checked; };

            // This second handler runs after the visibility handler. It records the state in
            // _teamOnInForm and redraws the pills.
            chkTeamEnabled.CheckedChanged += (s2, e2) => { _teamOnInForm = chkTeamEnabled.Checked; RefreshPills(); };

            AddHeader(p, "التحديث");
            // Index 1 ("automatic") is chosen only when UpdateMode is exactly "Auto". Any other
            // value, null included, selects "ask".
            cmbUpdateMode = AddCombo(p, L.T("طريقة التحديث:"), new[] { L.T("اسأل قبل إعادة التشغيل"), L.T("تلقائياً عندما لا يُستخدم الجهاز 10 دقائق") }, _settings.UpdateMode == "Auto" ? 1 : 0);
            // Uses the same "updateMode" key as the sync item list above.
            MarkSharedLabelOf(cmbUpdateMode, "updateMode");
            AddNote(p, L.F("الإصدار الحالي: {0}. يُفحص المجلد عند التشغيل وكل دقيقة. التحديث الجاهز يُثبَّت أيضاً عند الخروج أو التشغيل القادم.", Application.ProductVersion));
            // The note depends on whether the process runs from UpdateManager.InstallDir, and
            // names that folder either way.
            AddNote(p, UpdateManager.IsRunningFromInstallDir() ? L.F("يعمل من النسخة المحلية: {0}", UpdateManager.InstallDir) : L.F("تنبيه: التحديث التلقائي يعمل فقط من النسخة المحلية ({0}). شغّل البرنامج مرة من مجلد الشبكة ليُثبَّت محلياً.", UpdateManager.InstallDir));
            return p;
        }

        private Panel BuildSpellCheck()
        {
            var p = NewSection();
            AddHeader(p, "التدقيق الإملائي");
            AddNote(p, L.T("TelmeTor يستخدم مدقق Windows الإملائي، ويدقق باللغات المثبتة في Windows على هذا الجهاز."));
            _spellStatus = new FlowLayoutPanel
            {
                AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Margin = new Padding(0, 0, 0, 10)
            };
            p.Controls.Add(_spellStatus);
            // This has to run after _spellStatus is assigned, because RefreshSpellStatus clears
            // and fills that panel.
            RefreshSpellStatus();

            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            var openBtn = new Button { Text = L.T("فتح إعدادات اللغة في Windows"), Size = new Size(230, 32) };
            openBtn.Click += (s, e) => SpellCheckLanguages.OpenWindowsLanguageSettings();
            var recheck = new Button { Text = L.T("إعادة الفحص"), Size = new Size(120, 32) };
            recheck.Click += (s, e) => RefreshSpellStatus();
            row.Controls.Add(openBtn);
            row.Controls.Add(recheck);
            p.Controls.Add(row);
            AddNote(p, L.T("لإضافة لغة: إعدادات Windows ← الوقت واللغة ← اللغة والمنطقة ← إضافة لغة. بعد الإضافة أعد تشغيل TelmeTor. لتعطيل التدقيق في خدمة معينة: تعديل الخدمة ← الخيارات المتقدمة."));
            return p;
        }

        private void RefreshSpellStatus()
        {
            // The old labels, their fonts and their tooltip entries are freed before new ones are made.
            foreach (Control old in _spellStatus.Controls.Cast<Control>().ToList()) { old.Font.Dispose(); old.Dispose(); }
            // Disposing a control removes it from its parent, which is why the loop above works on
            // a ToList copy. Clear makes sure the panel is empty before rebuilding.
            _spellStatus.Controls.Clear();
            // The tooltip is created once and reused across rechecks.
            if (_spellTip == null) _spellTip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 300 };
            else _spellTip.RemoveAll();
            // Each group gives a status text as Key and an optional tooltip text as Value.
            foreach (var grp in SpellCheckLanguages.StatusGroups())
            {
                var status = grp.Key;
                // The colour comes from the first character: "✓" is green, "✗" is red, anything
                // else is gray. Each label gets its own Font, which the next refresh disposes.
                var lbl = new Label
                {
                    Text = status, AutoSize = true,
                    Font = new Font("Segoe UI", 11F),
                    ForeColor = status.StartsWith("✓") ? Color.FromArgb(34, 197, 94) :
                                status.StartsWith("✗") ? Color.FromArgb(239, 68, 68) : Color.Gray,
                    Margin = new Padding(0, 2, 0, 2)
                };
                // Labels with an empty or null Value get no tooltip.
                if (!string.IsNullOrEmpty(grp.Value)) _spellTip.SetToolTip(lbl, grp.Value);
                _spellStatus.Controls.Add(lbl);
            }
        }

        private void ExportServices()
        {
            using (var dlg = new SaveFileDialog
            {
                Filter = "TelmeTor|*.asphub.json",
                FileName = "TelmeTor-services.asphub.json"
            })
            {
                // Cancelling the dialog writes nothing.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var export = new ServicesExport
                    {
                        Services = _services.Select(x =>
                        {
                            // Clearing IconPath and CustomIcon on a clone leaves the live services
                            // unchanged. Local icon paths don't go into the file.
                            var c = x.Clone();
                            c.IconPath = null;   // لا يُصدَّر محلياً
                            c.CustomIcon = false;
                            return c;
                        }).ToList(),
                        Workspaces = _settings.Workspaces.Select(w => w.Clone()).ToList()
                    };
                    // File.Create overwrites an existing file of the same name. Any failure in
                    // writing falls through to the warning below.
                    using (var fs = File.Create(dlg.FileName))
                        new DataContractJsonSerializer(typeof(ServicesExport)).WriteObject(fs, export);
                    MessageBox.Show(this, L.T("تم التصدير."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, L.MsgOptions);
                }
                catch (Exception ex) { Warn(L.F("تعذّر التصدير:\n{0}", ex.Message)); }
            }
        }

        private void ImportServices()
        {
            // Accepts both the export extension and plain .json files.
            using (var dlg = new OpenFileDialog { Filter = "TelmeTor|*.asphub.json;*.json" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    ServicesExport export;
                    using (var fs = File.OpenRead(dlg.FileName))
                        export = (ServicesExport)new DataContractJsonSerializer(typeof(ServicesExport)).ReadObject(fs);
                    // A file with no ServicesExport object or no Services list stops the import
                    // before any workspace or service is changed.
                    if (export == null || export.Services == null) { Warn(L.T("الملف لا يحتوي على خدمات.")); return; }
                    export.Services = ServiceStore.Normalize(export.Services);
                    export.Workspaces = AppSettings.NormalizeWorkspaces(export.Workspaces);
                    // Collects the names of services that carry custom JavaScript. When there are
                    // none, the prompt is skipped.
                    var withJs = export.Services.Where(x => !string.IsNullOrWhiteSpace(x.CustomJs)).Select(x => x.Name).ToList();
                    // No is the default button. Any answer other than Yes strips CustomJs from
                    // every imported service, while the services themselves are still imported.
                    if (withJs.Count > 0 && MessageBox.Show(this,
                            L.F("الملف يحتوي على JavaScript مخصص للخدمات التالية:\n{0}\n\nهذا الكود يعمل داخل الخدمة ويستطيع قراءة محتواها (مثل محادثات واتساب). استورده فقط إذا كنت تعرف مصدره.\n\nنعم = استيراده  |  لا = استيراد الخدمات بدونه", string.Join(L.T("، "), withJs)),
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, L.MsgOptions) != DialogResult.Yes)
                        foreach (var x in export.Services) x.CustomJs = null;
                    // أقسام الملف المفقودة هنا
                    foreach (var w in export.Workspaces ?? new List<WorkspaceItem>())
                        if (!_settings.Workspaces.Any(x => x.Id == w.Id)) _settings.Workspaces.Add(w);

                    int added = 0, updated = 0;
                    foreach (var imp in export.Services)   // دمج حسب المعرّف: لا تكرار
                    {
                        // A service without an Id gets a new one, so it is always added rather
                        // than matched.
                        if (string.IsNullOrEmpty(imp.Id)) imp.Id = ServiceItem.NewId();
                        // A match is by Id only. If the file holds two services with the same Id,
                        // the first is added and the second then updates it, counting as one added
                        // and one updated.
                        int exist = _services.FindIndex(x => x.Id == imp.Id);
                        if (exist < 0)
                        {
                            // New services lose any icon path from the file, the same as on
                            // export.
                            imp.IconPath = null; imp.CustomIcon = false;
                            _services.Add(imp); added++;
                        }
                        else
                        {
                            // Only the fields listed here are copied onto an existing service.
                            // IconPath, CustomIcon and the other local fields keep their current
                            // values.
                            var cur = _services[exist];
                            cur.Name = imp.Name; cur.Url = imp.Url; cur.ColorHex = imp.ColorHex;
                            cur.WorkspaceId = imp.WorkspaceId; cur.NeverHibernate = imp.NeverHibernate;
                            // Makes a separate copy of the list, so the service doesn't share it
                            // with the import object.
                            cur.MoreWorkspaceIds = imp.MoreWorkspaceIds == null ? null : new List<string>(imp.MoreWorkspaceIds);
                            cur.UserAgent = imp.UserAgent; cur.CustomCss = imp.CustomCss;
                            cur.CustomJs = imp.CustomJs;
                            cur.DisableSpellCheck = imp.DisableSpellCheck;
                            updated++;
                        }
                    }
                    // -1 refreshes both lists without selecting an item. Nothing is written to
                    // disk here.
                    RefreshServiceList(-1);
                    RefreshWorkspaceList(-1);
                    MessageBox.Show(this, L.F("أُضيفت {0} خدمة، وحُدّثت {1}.\nاضغط حفظ لتطبيق التغييرات.", added, updated), Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, L.MsgOptions);
                }
                catch (Exception ex) { Warn(L.F("تعذّر الاستيراد:\n{0}", ex.Message)); }
            }
        }

        // ------------------------------------------------------------- Workspaces

        private string WorkspaceSuffix(string workspaceId)
        {
            // An empty id, or one that matches no workspace, yields an empty suffix. A match
            // gives, for example, "   —   Sales".
            if (string.IsNullOrEmpty(workspaceId)) return "";
            var w = _settings.Workspaces.FirstOrDefault(x => x.Id == workspaceId);
            return w != null ? "   —   " + w.Name : "";
        }

        private Panel BuildWorkspaces()
        {
            // Docked controls are laid out in reverse order of adding, so the Fill table added
            // first takes whatever space the side panel, bottom hint and top header leave.
            var page = new Panel();
            var hint = new Label { Text = L.T("لنقل خدمة إلى قسم: الزر اليمين على الخدمة في الشريط الجانبي ← نقل إلى قسم."), Dock = DockStyle.Bottom, Height = 40, ForeColor = Color.Gray };
            lstWorkspaces = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font("Segoe UI", 11F) };
            lstWorkspaces.DoubleClick += (s, e) => RenameWorkspace();
            var side = MakeSidePanel(() => MoveWorkspace(-1), () => MoveWorkspace(1), AddWorkspace, RenameWorkspace, DeleteWorkspace);
            // With the team license, a fourth "sharing" column is added. Both width sets add up to
            // 1.0 (0.21+0.12+0.39+0.28 and 0.28+0.14+0.58).
            if (_teamLicense)
                page.Controls.Add(MakeTable(lstWorkspaces,
                    new[] { L.T("القسم"), L.T("العدد"), L.T("الخدمات"), L.T("المشاركة") },
                    new[] { 0.21f, 0.12f, 0.39f, 0.28f },
                    WorkspaceCells, WorkspaceTip, WorkspaceChips));
            else
                page.Controls.Add(MakeTable(lstWorkspaces,
                    new[] { L.T("القسم"), L.T("العدد"), L.T("الخدمات") },
                    new[] { 0.28f, 0.14f, 0.58f },
                    WorkspaceCells, WorkspaceTip, WorkspaceChips));
            page.Controls.Add(side);
            page.Controls.Add(hint);
            var head = MakeHeader("الأقسام"); AddListPill(head, "workspaces");
            // The header is given a fixed 40-pixel height and docked to the top instead of sizing
            // itself.
            head.AutoSize = false; head.Dock = DockStyle.Top; head.Height = 40;
            page.Controls.Add(head);
            RefreshWorkspaceList(-1);
            return page;
        }

        private void RefreshWorkspaceList(int selectIndex)
        {
            BeginInvokeApplyState();
            lstWorkspaces.Items.Clear();
            foreach (var w in _settings.Workspaces)
            {
                // Counts every service for which InWorkspace returns true for this workspace's Id.
                int count = _services.Count(x => x.InWorkspace(w.Id));   // كل الخدمات، لا موقوفها
                // Produces items like "Sales   (3)", with a marker appended for workspaces limited
                // to this machine.
                lstWorkspaces.Items.Add(w.Name + "   (" + count + ")" + (w.LocalOnly ? L.T("   🖥 خاص بهذا الجهاز") : ""));
            }
            // An index of -1, or one outside the list, leaves nothing selected.
            if (selectIndex >= 0 && selectIndex < lstWorkspaces.Items.Count)
                lstWorkspaces.SelectedIndex = selectIndex;
        }

        private void MoveWorkspace(int delta)
        {
            int i = lstWorkspaces.SelectedIndex;
            int j = i + delta;
            var list = _settings.Workspaces;
            // Returns without change when nothing is selected or the move would pass an end. For
            // example, i = 0 with delta -1 gives j = -1.
            if (i < 0 || j < 0 || j >= list.Count) return;
            // Swaps the two neighbours in _settings.Workspaces, then refreshes with the selection
            // on the item's new position.
            var tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            RefreshWorkspaceList(j);
            ShowNeighbors(lstWorkspaces, j);
        }

        private void AddWorkspace()
        {
            // On the free license, an upgrade prompt is shown instead of the dialog.
            if (LicenseManager.IsFree) { UpgradeForm.ShowFor(this, L.T("الأقسام غير متوفرة في الرخصة المجانية.")); return; }
            bool selectable = WorkspaceScopeVisible();
            using (var dlg = new SectionEditForm(L.T("قسم جديد"), "", selectable, selectable, _services, _settings.Workspaces, null))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The new workspace gets a fresh Id and is appended to the end of the list, which
                // is why the selection below goes to Count - 1.
                var w = new WorkspaceItem { Id = WorkspaceItem.NewId(), Name = dlg.SectionName, LocalOnly = dlg.LocalOnly };
                _settings.Workspaces.Add(w);
                // The services picked in the dialog are applied only after the workspace exists in
                // _settings.
                ApplySectionServices(w.Id, dlg.SelectedServiceIds, dlg.MoveOnlyIds);
                RefreshWorkspaceList(_settings.Workspaces.Count - 1);
                // The service list is redrawn with its current selection kept.
                RefreshServiceList(lstServices.SelectedIndex);
            }
        }
    }
}
