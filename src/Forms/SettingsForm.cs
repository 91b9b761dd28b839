/*
 * Builds a modal settings editor that works on copies of the caller's settings, services and quick
 * replies, and hands those working copies back through the Result properties. The constructor
 * builds all twelve section pages up front in a fixed order, adds one navigation button per page
 * in that same order, styles and hides each page, and lets ShowSection reveal one at a time.
 * License and team state are read once at construction and decide which controls are marked as
 * shared with the team. StartSection is only read when the form is first shown, so it must be set
 * before showing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;
using Microsoft.Win32;

namespace TelmeTor.Forms
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// Holds the result of settings.Clone(); all edits land here, and ResultSettings returns
        /// this same instance rather than a snapshot.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// A new list built from a per-item Clone() of each service, so adding or removing entries
        /// never touches the caller's list.
        /// </summary>
        private readonly List<ServiceItem> _services;
        /// <summary>
        /// Built in the constructor: a null argument becomes an empty list, null entries are
        /// dropped, and the rest are sorted by Order before cloning.
        /// </summary>
        private readonly List<QuickReply> _quickReplies;
        private ListBox lstQuickReplies;
        private BrandMark _navBrand;
        /// <summary>
        /// Position of the security page's key in _sectionNames; it is -1 if that key is ever
        /// removed from the page list.
        /// </summary>
        private int _securityIndex;
        public AppSettings ResultSettings { get { return _settings; } }
        public List<ServiceItem> ResultServices { get { return _services; } }
        public List<QuickReply> ResultQuickReplies { get { return _quickReplies; } }
        /// <summary>Optional section to open first (e.g. "الأمان" for PIN-change).</summary>
        public string StartSection { get; set; }
        /// <summary>Runs an update check from the Updates section. Returns the result message.</summary>
        public Func<System.Threading.Tasks.Task<string>> CheckUpdatesNow { get; set; }
        /// <summary>Returns the staged update's tag when one is ready to install.</summary>
        public Func<string> StagedUpdate { get; set; }
        /// <summary>Set when the admin asks to install the staged update.</summary>
        public bool InstallUpdateRequested { get; private set; }
        private Button _btnInstallUpdate;
        private Label _lblUpdateResult;
        /// <summary>Live one-line status shown in the modal (e.g. extension load progress).</summary>
        public string StatusText { set { if (_statusLabel != null) _statusLabel.Text = value ?? ""; } }
        private Label _statusLabel;

        private readonly Panel _nav = new Panel();
        private ListBox lstWorkspaces;
        private CheckBox chkStartWithWindows;
        private CheckBox chkStartMinimized;
        private CheckBox chkMinimizeToTray;
        private CheckBox chkHibernate;
        private CheckBox chkAllowWhatsApp;
        private TextBox txtCountryCode;
        private TextBox txtPhoneRules;
        private CheckBox chkDeveloperMode;
        private CheckBox chkWaAutoRefresh;
        private CheckBox chkTeamEnabled;
        private ComboBox cmbWaAutoRefreshLocal;
        private CheckBox chkWaHideBanner;
        private TextBox txtSharedFolder;
        private ComboBox txtTeamName;
        /// <summary>
        /// Guards LoadTeamNames against overlap: a call made while an earlier scan is still
        /// awaiting returns at once without rescanning.
        /// </summary>
        private bool _loadingTeams;
        private ComboBox cmbUpdateMode;
        private FlowLayoutPanel _spellStatus;
        private NumericUpDown numHibernateMinutes;
        private CheckBox chkHibernateWake;
        private NumericUpDown numWakeEvery;
        private NumericUpDown numWakeFor;
        private ComboBox cmbTheme;
        private ComboBox cmbSidebar;
        private ComboBox cmbIconSize;
        private ComboBox cmbLanguage;
        private CheckBox chkNotifications;
        private CheckBox chkMute;
        private CheckBox chkDndSchedule;
        private TimeUpDown dtpDndStart;
        private TimeUpDown dtpDndEnd;
        private ListBox lstServices;
        private CheckBox chkLock;
        private CheckBox chkLockOnStartup;
        private TextBox txtPassword;
        private TextBox txtPassword2;
        private readonly Panel _content = new Panel();
        private readonly Panel _bottom = new Panel();
        private readonly List<Button> _navButtons = new List<Button>();
        private readonly List<Panel> _sections = new List<Panel>();
        private readonly List<string> _sectionNames = new List<string>();
        /// <summary>
        /// Prefix put in front of a shared control's text; MarkShared checks StartsWith first, so
        /// marking the same control twice never doubles it.
        /// </summary>
        private const string SharedMark = "🔗 ";
        private readonly Dictionary<string, CheckBox> _teamSyncChecks = new Dictionary<string, CheckBox>();
        private readonly List<Control> _sharedControls = new List<Control>();
        /// <summary>
        /// Maps a control to the team sync item it belongs to; a later MarkShared call for the same
        /// control overwrites the earlier item.
        /// </summary>
        private readonly Dictionary<Control, string> _sharedItemOf = new Dictionary<Control, string>();
        /// <summary>
        /// Sync item set expanded by ExpandTeamSyncItems; when the settings carry no TeamSyncItems,
        /// the default list is expanded instead.
        /// </summary>
        private readonly HashSet<string> _syncState;
        private readonly Dictionary<Control, string> _legendItemOf = new Dictionary<Control, string>();
        /// <summary>
        /// Images in this cache are disposed and the cache cleared when the form is disposed.
        /// </summary>
        private readonly Dictionary<string, Image> _iconCache = new Dictionary<string, Image>();
        private readonly Dictionary<Control, Action> _sectionRelayout = new Dictionary<Control, Action>();
        private readonly List<SharedPill> _pills = new List<SharedPill>();
        private readonly List<Control> _legendLines = new List<Control>();
        private readonly List<Tracker> _trackers = new List<Tracker>();
        private bool _teamOnInForm;
        private readonly bool _teamLicense;
        /// <summary>
        /// Tag values that let layout code recognise control kinds; headers carry HeaderTagPrefix
        /// followed by their untranslated text.
        /// </summary>
        private const string NoteTag = "note";
        private const string LegendTag = "legend";
        private const string HeaderTagPrefix = "header:";
        private const string DividerTag = "divider";
        private const string GroupTag = "group";
        private const string SubtitleTag = "subtitle";
        private bool _syncingChecks;
        private bool _fixingScroll;
        private Label _extStatus;
        private System.Windows.Forms.Timer _extStatusTimer;
        private bool _saveOk;
        private bool _trackingReady;
        private Button _btnApply;
        private List<KeyValuePair<string, string>> _baseServices;
        private List<KeyValuePair<string, string>> _baseWorkspaces;
        private List<KeyValuePair<string, string>> _baseReplies;
        private TeamSettings _teamSettings;
        private TeamFile _teamFileCache;
        private bool _teamMode;
        private bool _adminUnlocked;
        private int _currentSection;
        private Panel _modeBar;
        private Button _btnModeDevice;
        private Button _btnModeTeam;
        private Label _modeBanner;
        private Dictionary<string, object> _deviceValues;
        private bool _freeNotesAdded;
        private int _navBrandFullH;
        private const string PauseTabTag = "pausetab";
        private FlowLayoutPanel _svcTabs;
        private FlowLayoutPanel _svcPausePage;
        private SettingsCard _svcPauseCard;
        private Button _svcTabList;
        private Button _svcTabPause;
        private Control _svcTable;
        private Control _svcSide;
        private bool _svcPauseTab;
        private bool _svcPauseSync;
        private bool _formScaled;
        private int _freezeDepth;
        private FlowLayoutPanel _svcSubTabs;
        private Button _svcSubGeneral;
        private Button _svcSubPer;
        private Control _hibCard;
        private Label _svcPauseWarn;
        private bool _svcSubPerTab;
        private Button _btnTeamPill;
        private ToolTip _modeTip;
        private string _editTeamName;
        private string _editTeamPath;
        private TeamFile _editFile;
        private TeamSettings _editSettings;
        private List<ServiceItem> _deviceServices;
        private List<WorkspaceItem> _deviceWorkspaces;
        private List<QuickReply> _deviceReplies;
        private ToolTip _spellTip;
        private string _baseHidden = "";
        private readonly List<Control> _hiddenByTeamMode = new List<Control>();
        private List<TeamItem> _teamItems = new List<TeamItem>();
        private readonly ToolTip _pullTip = new ToolTip();
        private readonly HashSet<int> _diagLogged = new HashSet<int>();
        private string _svcPauseSig = "";
        private readonly ToolTip _pauseTip = new ToolTip();
        private readonly Dictionary<Panel, Label> _teamNotes = new Dictionary<Panel, Label>();
        private readonly List<Control> _disabledByTeamMode = new List<Control>();
        /// <summary>
        /// Team names compare case-insensitively, so "Sales" and "sales" count as one unlocked
        /// team.
        /// </summary>
        private readonly HashSet<string> _unlockedTeams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);

        /// <summary>
        /// Standard Win32 message for turning a window's redrawing off and on through SendMessage.
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "RedrawWindow")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

        public SettingsForm(AppSettings settings, List<ServiceItem> services)
            : this(settings, services, null)
        {
        }

        public SettingsForm(AppSettings settings, List<ServiceItem> services, List<QuickReply> quickReplies)
        {
            _settings = settings.Clone();
            // Uses the expanded sync items from the cloned settings, so the caller's settings
            // object is not consulted again after this point.
            _syncState = new HashSet<string>(AppSettings.ExpandTeamSyncItems(_settings.TeamSyncItems ?? new List<string>(AppSettings.DefaultTeamSyncItems)));
            // A null TeamEnabled counts as off.
            _teamOnInForm = _settings.TeamEnabled ?? false;
            _teamLicense = _settings.IsTeamLicense();
            if (!_teamLicense) _teamOnInForm = false; // Standard license: device-only, no team UI
            _services = services.Select(s => s.Clone()).ToList();
            // Defensive Where: a corrupted quick-reply list may contain null entries.
            _quickReplies = (quickReplies ?? new List<QuickReply>()).Where(r => r != null).OrderBy(r => r.Order).Select(r => r.Clone()).ToList();
            Text = L.T("الإعدادات");
            if (AppIconProvider.Icon != null)
            {
                Icon = AppIconProvider.Icon;
            }
            RightToLeft = L.RightToLeft;
            RightToLeftLayout = L.Rtl;
            StartPosition = FormStartPosition.CenterParent;
            // These sizes are in 96-DPI units; DpiHelper.ScaleForm rescales them later in the
            // constructor.
            ClientSize = new Size(900, 620);
            MinimumSize = new Size(780, 540);
            // Re-fit once real size info arrives (see FitToWorkingArea).
            Load += (s0, e0) => FitToWorkingArea();
            // FitToWorkingArea runs on both Load and Shown, because the real size information may
            // only be ready at the later event.
            Shown += (s0, e0) => FitToWorkingArea();
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 10f);

            _content.Dock = DockStyle.Fill;
            _content.Padding = new Padding(24, 16, 24, 8);
            _nav.Dock = DockStyle.Left;
            _nav.Width = 200;
            _nav.Padding = new Padding(0, 12, 0, 0);
            _bottom.Dock = DockStyle.Bottom;
            _bottom.Height = 56;
            // _content is added first because WinForms docks from the end of the collection:
            // _bottom and _nav claim their edges before the fill panel takes what is left.
            Controls.Add(_content);
            Controls.Add(_nav);
            Controls.Add(_bottom);

            // The order of this list fixes each section's index, which is shared by _navButtons,
            // _sections and _sectionNames.
            var pages = new List<KeyValuePair<string, Panel>>
            {
                new KeyValuePair<string, Panel>("الحساب", BuildAccount()),
                new KeyValuePair<string, Panel>("عام", BuildGeneral()),
                new KeyValuePair<string, Panel>("المظهر", BuildAppearance()),
                new KeyValuePair<string, Panel>("واتساب", BuildWhatsApp()),
                new KeyValuePair<string, Panel>("الأقسام", BuildWorkspaces()),
                new KeyValuePair<string, Panel>("الخدمات", BuildServices()),
                new KeyValuePair<string, Panel>("النصوص المحفوظة", BuildQuickReplies()),
                new KeyValuePair<string, Panel>("الإشعارات", BuildNotifications()),
                new KeyValuePair<string, Panel>("التدقيق الإملائي", BuildSpellCheck()),
                new KeyValuePair<string, Panel>("الأمان", BuildSecurity()),
                new KeyValuePair<string, Panel>("الفريق والتحديث", BuildSyncUpdate()),
                new KeyValuePair<string, Panel>("حول", BuildAbout()),
            };
            // Pages are walked in reverse because each Dock=Top button added later sits above the
            // earlier ones; page 0 is added last and so ends up on top, while Insert(0) keeps
            // _navButtons in page order.
            for (int i = pages.Count - 1; i >= 0; i--)
            {
                // Copies the loop variable for the click lambda; capturing i itself would make
                // every button call ShowSection(-1), the value i holds once the loop ends.
                int index = i;
                string glyph;
                // A page with no glyph entry leaves glyph null, and the button then gets an empty
                // string.
                SectionGlyphs.TryGetValue(pages[i].Key, out glyph);
                var btn = new NavButton(NavTitle(pages[i].Key), glyph ?? "") { Dock = DockStyle.Top, Height = 40, Cursor = Cursors.Hand };
                btn.Click += (s, e) => ShowSection(index);
                _nav.Controls.Add(btn);
                _navButtons.Insert(0, btn);
            }

            // Added after all the buttons, so it docks above them at the very top of the
            // navigation bar.
            _navBrand = new BrandMark { Dock = DockStyle.Top, Height = 62, AutoWidth = false, CenterContent = true, Padding = new Padding(0, 6, 0, 16) };
            _nav.Controls.Add(_navBrand);

            foreach (var p in pages) _sectionNames.Add(p.Key);
            // IndexOf returns -1 when the key is not in the list.
            _securityIndex = _sectionNames.IndexOf("الأمان");
            // Flow-based pages are wrapped into cards; any other panel type gets the list-page
            // styling instead.
            foreach (var p in pages)
            {
                var flow = p.Value as FlowLayoutPanel;
                if (flow != null)
                {
                    CardifySection(flow, p.Key);
                }
                else
                {
                    StyleListPage(p.Value, p.Key);
                }
                p.Value.Dock = DockStyle.Fill;
                // Every page starts hidden; ShowSection makes exactly one visible.
                p.Value.Visible = false;
                _content.Controls.Add(p.Value);
                _sections.Add(p.Value);
            }

            // Standard license: no Team section in navigation, no team badge/banner, no Team tooltips
            if (!_teamLicense) HideTeamForStandardLicense();

            // Unlike btnCancel, this button has no DialogResult, so clicking it runs
            // ApplyWithReview without closing the dialog by itself.
            var btnSave = new Button { Text = L.T("تطبيق"), Size = new Size(160, 34) };
            _btnApply = btnSave;
            var btnCancel = new Button { Text = L.T("إغلاق"), Size = new Size(110, 34), DialogResult = DialogResult.Cancel };
            btnSave.Click += (s, e) => ApplyWithReview();
            _bottom.Controls.Add(btnSave);
            _bottom.Controls.Add(btnCancel);
            // Wrapped as an Action so the same placement can run on every bottom-bar resize and
            // once more after DPI scaling.
            Action placeBottomButtons = () => PlaceBottomButtons(btnSave, btnCancel);
            _bottom.Resize += (s, e) => placeBottomButtons();
            // Enter triggers the apply button and Escape triggers the close button.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            // The dialog-wide theme is applied first; the colours set on the lines after it
            // override parts of it.
            ThemeManager.ApplyToDialog(this, ThemeManager.Current);
            ApplySharedColors();
            _nav.BackColor = ThemeManager.Current.SidebarBack;
            if (_navBrand != null) _navBrand.BackColor = ThemeManager.Current.SidebarBack;
            _bottom.BackColor = ThemeManager.Current.SidebarBottomBack;
            ApplyRedesignColors();
            var sAccent = SettingsPalette.Accent(ThemeManager.Current);
            btnSave.BackColor = sAccent;
            btnSave.ForeColor = Color.White;
            btnSave.FlatAppearance.MouseOverBackColor = ThemeManager.MixColors(sAccent, Color.White, 0.12f);
            btnSave.Font = new Font(Font, FontStyle.Bold);
            // Math.Max turns a missing key (-1) into 0, so some section is always shown.
            ShowSection(Math.Max(0, _sectionNames.IndexOf("عام")));
            // The initial size above was laid out at 96 DPI; without this the dialog comes out tiny on 4K displays.
            TelmeTor.Services.DpiHelper.ScaleForm(this);
            _formScaled = true;
            // The buttons are placed again because scaling changed both the bar width and the
            // button widths.
            placeBottomButtons();

            // Team items are built before the mode bar and shared-field states that follow; the
            // team file is loaded only when team mode is on in this form.
            BuildTeamItems();
            if (_teamOnInForm) LoadTeamFile(2500);
            BuildModeBar();
            ApplySharedFieldStates();
            BuildTrackers();
            FormClosing += OnSettingsClosing;

            NoMnemonics(this);
            _nav.Resize += (s0, e0) => FitNavButtons();
            ApplyDarkScrollbars(_nav);
            Shown += (s0, e0) => FitNavButtons();
            // If the dialog closes while still in team mode, the device lists are put back so the
            // Result lists do not hold team data.
            FormClosed += (s, e) =>
            {
                if (_teamMode) RestoreDeviceLists();
            };
            Disposed += (s, e) =>
            {
                // Disposes every cached icon image, because the cache owns them.
                foreach (var img in _iconCache.Values) img.Dispose();
                _iconCache.Clear();
            };
            Shown += (s, e) =>
            {
                // A null or unknown StartSection gives -1, which leaves the current section in
                // place.
                int target = StartSection != null ? _sectionNames.IndexOf(StartSection) : -1;
                if (target >= 0) ShowSection(target);
                // Clamps the index into the button range; with no buttons, Min gives -1 and Max
                // raises it to 0, and the check below then clears focus.
                int idx = Math.Max(0, Math.Min(_currentSection, _navButtons.Count - 1));
                // A hidden button (for example one hidden by HideTeamForStandardLicense) cannot
                // take focus, so focus is cleared instead.
                if (idx < _navButtons.Count && _navButtons[idx].Visible)
                {
                    _navButtons[idx].Focus();
                }
                else
                {
                    ActiveControl = null;
                }
            };
        }

        /// <summary>
        /// Right-aligns both buttons. At 96 DPI with a 900-pixel-wide bar, Cancel sits at x=770 and
        /// the 160-wide Save button at 770-10-160=600. Save uses its current width, so the spacing
        /// holds after scaling.
        /// </summary>
        private void PlaceBottomButtons(Button btnSave, Button btnCancel)
        {
            btnCancel.Location = new Point(_bottom.Width - DpiHelper.S(130), DpiHelper.S(11));
            btnSave.Location = new Point(btnCancel.Left - DpiHelper.S(10) - btnSave.Width, DpiHelper.S(11));
        }

        /// <summary>Fills the team-name dropdown with the team files found in the shared folder
        /// (each JSON file in the "teams" subfolder = one team).</summary>
        private async void LoadTeamNames(bool background)
        {
            // Also returns early before the team-name or shared-folder fields are created.
            if (_loadingTeams || txtTeamName == null || txtSharedFolder == null) return;
            string folder = txtSharedFolder.Text.Trim();
            // An empty folder clears the list of choices but leaves the typed team name alone.
            if (string.IsNullOrWhiteSpace(folder)) { txtTeamName.Items.Clear(); return; }
            _loadingTeams = true;
            try
            {
                // Runs on any thread and never throws: a missing "teams" folder or any I/O error
                // yields an empty array. A file such as teams/Sales.json becomes the entry
                // "Sales", and names are sorted case-insensitively in the current culture.
                Func<string[]> scan = () =>
                {
                    try
                    {
                        string dir = System.IO.Path.Combine(folder, "teams");
                        if (!System.IO.Directory.Exists(dir)) return new string[0];
                        return System.IO.Directory.GetFiles(dir, "*.json").Select(f => System.IO.Path.GetFileNameWithoutExtension(f))
                            .Where(n => !string.IsNullOrWhiteSpace(n))
                            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToArray();
                    }
                    catch { return new string[0]; }
                };
                // In background mode the scan runs on the thread pool and the await resumes on the
                // UI thread, so the form may have closed in the meantime, which the next line
                // checks.
                string[] names = background ? await System.Threading.Tasks.Task.Run(scan) : scan();
                if (IsDisposed || txtTeamName.IsDisposed) return;
                // The typed text is saved and restored around Items.Clear, so refilling the list
                // does not lose a name the user typed.
                string keep = txtTeamName.Text;
                // BeginUpdate/EndUpdate keeps the combo from repainting once per added item.
                txtTeamName.BeginUpdate();
                txtTeamName.Items.Clear();
                txtTeamName.Items.AddRange(names);
                txtTeamName.EndUpdate();
                txtTeamName.Text = keep;
            }
            finally { _loadingTeams = false; }
        }

        #region Panels

        private static FlowLayoutPanel NewSection()
        {
            // AutoScroll keeps overflowing sections scrollable.
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        }

        /// <summary>
        /// The margin sets the gap above and below the header row inside the section.
        /// </summary>
        private static void AddHeader(Control parent, string text)
        {
            // A section header may carry a "?" help icon.
            var header = MakeHeader(text);
            header.Margin = new Padding(0, 4, 0, 14);
            parent.Controls.Add(header);
        }

        /// <summary>A topic heading with its help icon when help text exists.
        /// Tagged so the section heading can be recognized.</summary>
        private static FlowLayoutPanel MakeHeader(string text)
        {
            // A row holds the bold title and, where help text exists, a help icon.
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Padding = Padding.Empty };
            row.Controls.Add(new Label { Text = L.T(text), AutoSize = true, Font = new Font("Segoe UI", 13f, FontStyle.Bold), Margin = Padding.Empty });
            if (TelmeTor.Services.HelpTexts.Has(text))
            {
                row.Controls.Add(new TelmeTor.Controls.HelpIconButton(text) { Margin = new Padding(8, 4, 0, 0) });
            }
            // The raw key is stored, not the L.T text, so the heading can be matched whatever the
            // display language.
            row.Tag = HeaderTagPrefix + text;
            return row;
        }

        /// <summary>
        /// Prefixes the text and registers the control with ApplySharedColors; callers pass null
        /// freely because null is ignored.
        /// </summary>
        private void MarkShared(Control c)
        {
            if (c == null) return;
            if (!c.Text.StartsWith(SharedMark)) c.Text = SharedMark + c.Text;
            _sharedControls.Add(c);
        }
        /// <summary>
        /// A null item asks whether any team setting is synced at all; otherwise only that one item
        /// is checked.
        /// </summary>
        private bool ShowShared(string item)
        {
            return item == null ? _settings.SyncsAnyTeamSetting() : _settings.SyncsTeam(item);
        }
        private void MarkShared(Control c, string item) { if (c != null && item != null) _sharedItemOf[c] = item; }
        /// <summary>
        /// Relies on the label being added just before its field, as AddCombo does, and tags that
        /// previous sibling only when it is a Label.
        /// </summary>
        private void MarkSharedLabelOf(Control field, string item)
        {
            if (field == null || field.Parent == null || item == null) return;
            int i = field.Parent.Controls.GetChildIndex(field);
            if (i > 0 && field.Parent.Controls[i - 1] is Label) _sharedItemOf[field.Parent.Controls[i - 1]] = item;
        }
        /// <summary>
        /// Unlike the other overload, no SharedMark is added; the legend is tied to a sync item
        /// through _legendItemOf.
        /// </summary>
        private void AddSharedLegend(Control parent, string text, string item)
        {
            var lb = new Label { Text = text ?? "", AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(0, 0, 0, 12), Tag = LegendTag };
            parent.Controls.Add(lb);
            _legendItemOf[lb] = item;
        }
        private void MarkSharedLabelOf(Control field)
        {
            if (field == null || field.Parent == null) return;
            int i = field.Parent.Controls.GetChildIndex(field);
            if (i > 0 && field.Parent.Controls[i - 1] is Label) MarkShared(field.Parent.Controls[i - 1]);
        }
        /// <summary>
        /// Falls back to a default explanation when text is null, and registers the label so it
        /// gets the shared colour.
        /// </summary>
        private void AddSharedLegend(Control parent, string text)
        {
            var lb = new Label { Text = SharedMark + (text ?? L.T("= مشترك مع كل أجهزة الفريق (تغييره هنا يغيّره عند الجميع)")), AutoSize = true, MaximumSize = new Size(480, 0), Margin = new Padding(0, 0, 0, 12), Tag = LegendTag };
            parent.Controls.Add(lb);
            _sharedControls.Add(lb);
        }
        /// <summary>
        /// Light blue on dark themes and dark blue on light ones; only controls already in
        /// _sharedControls when this runs are recoloured.
        /// </summary>
        private void ApplySharedColors()
        {
            var col = ThemeManager.Current.IsDark ? Color.FromArgb(125, 180, 255) : Color.FromArgb(29, 78, 216);
            foreach (var c in _sharedControls) c.ForeColor = col;
        }

        private static void AddNote(Control parent, string text)
        {
            // MaximumSize wraps long notes.
            parent.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(480, 0), ForeColor = Color.Gray, Margin = new Padding(22, 0, 0, 12), Tag = NoteTag });
        }

        /// <summary>Adds a checkbox (as the ToggleCheckBox pill switch) that behaves like
        /// (and reads like) a checkbox; returns the control.</summary>
        private static CheckBox AddCheck(Control parent, string text, bool value)
        {
            // A ToggleCheckBox is stored as a CheckBox, so callers read and set Checked as usual.
            var chk = new ToggleCheckBox { Text = text, Checked = value, Margin = new Padding(0, 4, 0, 8) };
            parent.Controls.Add(chk);
            return chk;
        }

        /// <summary>Adds a label and a themed dropdown.</summary>
        private static ComboBox AddCombo(Control parent, string label, string[] items, int selected)
        {
            // The label goes in just before the combo; MarkSharedLabelOf depends on that
            // adjacency.
            parent.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 0, 4) });
            var combo = new ThemedComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Margin = new Padding(0, 0, 0, 12) };
            combo.Items.AddRange(items);
            // Out-of-range selections are clamped: with three items, -1 becomes 0 and 5 becomes 2.
            combo.SelectedIndex = Math.Max(0, Math.Min(selected, items.Length - 1));
            parent.Controls.Add(combo);
            return combo;
        }
        #endregion
    }
}
