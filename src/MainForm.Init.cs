using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using TelmeTor.Controls;
using TelmeTor.Forms;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor
{
    /// <summary>The main window's construction, its state, the title bar and small helpers.</summary>
    public partial class MainForm : Form
    {
        private readonly Dictionary<string, WebView2> _views = new Dictionary<string, WebView2>();
        private readonly Dictionary<string, ServiceButton> _buttons = new Dictionary<string, ServiceButton>();
        private List<QuickReply> _quickReplies = new List<QuickReply>();
        private readonly Dictionary<string, int> _unread = new Dictionary<string, int>();
        private readonly HashSet<string> _hibernated = new HashSet<string>();
        private readonly HashSet<string> _iconFetched = new HashSet<string>();
        private readonly HashSet<string> _phoneTailLogged = new HashSet<string>();
        private readonly HashSet<string> _tagReading = new HashSet<string>();
        private readonly Dictionary<string, DateTime> _lastUsed = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _lastWakeOf = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _igLastRead = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _inPlaceChatUntil = new Dictionary<string, DateTime>();
        private readonly DateTime _lastWake = DateTime.Now;
        private readonly Dictionary<string, bool> _lastBlockPerView = new Dictionary<string, bool>();
        private readonly Dictionary<string, string> _pendingNav = new Dictionary<string, string>();
        private readonly HashSet<string> _pendingRecreate = new HashSet<string>();
        private readonly List<Form> _popupForms = new List<Form>();
        private readonly List<Form> _popupsHiddenByLock = new List<Form>();
        private readonly HashSet<ContextMenuStrip> _openMenus = new HashSet<ContextMenuStrip>();
        private Dictionary<string, bool> _waTypes = new Dictionary<string, bool>();
        private readonly Dictionary<string, string> _waAutoRefreshScriptIds = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _waHideBannerScriptIds = new Dictionary<string, string>();
        private List<string> _pendingTeamItems = new List<string>();
        private List<string> _teamAppliedLabels = new List<string>();
        private ToolTip _tip;
        private DateTime _dragEndedAt;
        private DateTime _lastWebCheck;
        private string _syncStatus;
        private string _updateStatus;
        private readonly HashSet<Button> _glyphWatched = new HashSet<Button>();
        private readonly Dictionary<string, Point> _glyphOffsets = new Dictionary<string, Point>();
        private readonly Dictionary<string, Point> _inkOffsets = new Dictionary<string, Point>();
        private readonly Dictionary<Button, string> _ownGlyphs = new Dictionary<Button, string>();
        private readonly Dictionary<Button, float> _bottomFontSizes = new Dictionary<Button, float>();
        private readonly HashSet<Font> _bottomFonts = new HashSet<Font>();

        /// <summary>Link schemes that may leave the program for the system's handlers.</summary>
        private static readonly HashSet<string> AllowedExternalSchemes = new HashSet<string> { "http", "https", "mailto", "tel" };

        /// <summary>The layout diagnostics in the log; off.</summary>
        private const bool DiagLayout = false;

        /// <summary>The team settings a file may change, with the labels the settings page shows for them.</summary>
        private static readonly KeyValuePair<string, string>[] TeamItemLabels = AppSettings.SettingsTeamSyncItems
            .Select(k => new KeyValuePair<string, string>(k, SettingsForm.SyncItemLabels[k])).ToArray();

        public MainForm()
        {
            _settings = SettingsStore.Load();
            _services = ServiceStore.Load();
            ThemeManager.Current = ThemeManager.Get(_settings.Theme);
            InitializeComponent();
            _tip = new ToolTip();
            OnSettingsLoaded();
            SetupTitleBar();
            SetupSidebarScroll();
            CreateTray();
            CreateLockPanel();
            CreateStageUi();
            ApplySidebarPosition();
            ApplyIconSize();
            BuildSidebar();
            UpdateWorkspaceBar();
            ApplyTheme();
            StartStageTimers();
            SetupLayoutDiag();
            // With "lock at start" on, or closed while locked, the program opens locked.
            if (_settings.LockOnStartup || _settings.LockedAtExit) LockNow();
            Shown += MainForm_Shown;
        }

        /// <summary>Opens Settings at one of its pages.</summary>
        private void OpenSettingsAt(string section)
        {
            if (_locked) return;
            using (var f = new SettingsForm(_settings, _services, _quickReplies))
            {
                f.StatusText = BuildStatusText();
                f.StartSection = section;
                RunSettingsDialog(f);
            }
            PromptLanguageRestartIfChanged();
        }

        /// <summary>A JavaScript string literal for the text.</summary>
        private static string JsQuote(string s)
        {
            return JsString(s);
        }

        // ---- the window's own title bar ----

        private bool UseCustomTitleBar => true;

        /// <summary>Keeps the title bar docked above everything else.</summary>
        private void EnsureDockOrder()
        {
            if (_titleBar == null || _fixingOrder) return;
            if (Controls.GetChildIndex(_titleBar) == Controls.Count - 1) return;
            _fixingOrder = true;
            try { _titleBar.SendToBack(); }
            finally { _fixingOrder = false; }
        }

        private void UpdateTitleBarText()
        {
            if (_titleBar != null) _titleBar.Text = Text;
        }

        private void ApplyTitleBarTheme(Theme t)
        {
            if (_titleBar != null) _titleBar.ApplyTheme(t);
        }

        private void ToggleMaximize()
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        private void OnTitleBarAccountClicked()
        {
            if (!AccountService.IsSignedIn) { OpenSettingsAt("الحساب"); return; }
            int w = DpiHelper.S(46);
            var anchor = new Rectangle(_titleBar.Width - 3 * w - _titleBar.Height, 0, _titleBar.Height, _titleBar.Height);
            AccountMenu.Show(_titleBar, anchor, AccountService.OpenAccountPage, () => OpenSettingsAt("الحساب"), AccountService.SignOut);
        }

        /// <summary>Makes Windows recompute the frame, so the system caption gives way to the title bar.</summary>
        private void RefreshFrame()
        {
            // SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED
            try { SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0020); }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException) { }
        }

        protected override void WndProc(ref Message m)
        {
            if (_customFrame && m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
            {
                // The system keeps the side and bottom borders; the caption's strip goes to the
                // client area, where the title bar is. A maximized window overhangs the screen by
                // its frame, so its top is moved in by that much.
                DIAGRECT before = Marshal.PtrToStructure<DIAGRECT>(m.LParam);
                base.WndProc(ref m);
                DIAGRECT after = Marshal.PtrToStructure<DIAGRECT>(m.LParam);
                after.Top = before.Top + (IsZoomed(Handle) ? GetSystemMetrics(33) + GetSystemMetrics(92) : 0);
                Marshal.StructureToPtr(after, m.LParam, false);
                return;
            }
            base.WndProc(ref m);
            if (_customFrame && m.Msg == WM_NCHITTEST && (int)m.Result == HTCLIENT && WindowState == FormWindowState.Normal)
            {
                // The top edge resizes, as the removed caption's border did.
                Point p = PointToClient(new Point(unchecked((short)(long)m.LParam), unchecked((short)((long)m.LParam >> 16))));
                int edge = DpiHelper.S(5);
                if (p.Y < edge) m.Result = (IntPtr)(p.X < edge ? HTTOPLEFT : p.X >= ClientSize.Width - edge ? HTTOPRIGHT : HTTOP);
            }
        }

        // Win32 structures for the imports in MainForm.cs.
        [StructLayout(LayoutKind.Sequential)]
        private struct DIAGRECT { public int Left, Top, Right, Bottom; }

        private delegate bool DiagEnumProc(IntPtr hWnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct TRACKMOUSEEVENT { public uint cbSize, dwFlags; public IntPtr hwndTrack; public uint dwHoverTime; }

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO { public uint cbSize, dwTime; }
    }
}
