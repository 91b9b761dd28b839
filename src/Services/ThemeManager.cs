using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TelmeTor.Services
{
    /// <summary>
    /// The program's themes (Light, Dark and Slate), the current one, and the helpers that
    /// colour dialogs, menus and title bars with a theme.
    /// </summary>
    public static class ThemeManager
    {
        public const string DefaultKey = "Dark";

        public static readonly Theme[] All =
        {
            new Theme
            {
                Key = "Light", DisplayName = "فاتح", IsDark = false,
                SidebarBack = Color.FromArgb(243, 244, 246), SidebarBottomBack = Color.FromArgb(233, 235, 238),
                SelectedBack = Color.White, HoverBack = Color.FromArgb(229, 231, 235),
                Indicator = Color.FromArgb(37, 99, 235), SidebarFore = Color.FromArgb(31, 41, 55),
                ContentBack = Color.White, ContentFore = Color.FromArgb(17, 24, 39),
                DialogBack = Color.FromArgb(249, 250, 251), DialogFore = Color.FromArgb(17, 24, 39),
                InputBack = Color.White, InputFore = Color.FromArgb(17, 24, 39),
                ButtonBack = Color.FromArgb(229, 231, 235)
            },
            new Theme
            {
                Key = "Dark", DisplayName = "داكن", IsDark = true,
                SidebarBack = Color.FromArgb(30, 31, 34), SidebarBottomBack = Color.FromArgb(26, 27, 30),
                SelectedBack = Color.FromArgb(53, 55, 60), HoverBack = Color.FromArgb(43, 45, 49),
                Indicator = Color.FromArgb(59, 130, 246), SidebarFore = Color.FromArgb(220, 221, 222),
                ContentBack = Color.FromArgb(43, 45, 49), ContentFore = Color.FromArgb(242, 243, 245),
                DialogBack = Color.FromArgb(43, 45, 49), DialogFore = Color.FromArgb(242, 243, 245),
                InputBack = Color.FromArgb(30, 31, 34), InputFore = Color.FromArgb(242, 243, 245),
                ButtonBack = Color.FromArgb(64, 66, 73)
            },
            new Theme
            {
                Key = "Slate", DisplayName = "Slate", IsDark = true,
                SidebarBack = Color.FromArgb(30, 41, 59), SidebarBottomBack = Color.FromArgb(23, 32, 51),
                SelectedBack = Color.FromArgb(51, 65, 85), HoverBack = Color.FromArgb(42, 58, 82),
                Indicator = Color.FromArgb(14, 165, 233), SidebarFore = Color.FromArgb(226, 232, 240),
                ContentBack = Color.FromArgb(15, 23, 42), ContentFore = Color.FromArgb(226, 232, 240),
                DialogBack = Color.FromArgb(30, 41, 59), DialogFore = Color.FromArgb(226, 232, 240),
                InputBack = Color.FromArgb(15, 23, 42), InputFore = Color.FromArgb(226, 232, 240),
                ButtonBack = Color.FromArgb(51, 65, 85)
            }
        };

        private static Theme _current;

        public static Theme Current
        {
            get { return _current ?? Get(DefaultKey); }
            set { _current = value; }
        }

        /// <summary>The theme with this key; an unknown or empty key gives the default theme.</summary>
        public static Theme Get(string key)
        {
            return All.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase))
                ?? All.First(t => t.Key == DefaultKey);
        }

        /// <summary>The theme after this one, back to the first after the last.</summary>
        public static Theme Next(Theme t)
        {
            return All[(Array.IndexOf(All, t) + 1) % All.Length];
        }

        /// <summary>Linear blend of two colors (0 = a, 1 = b), opaque.</summary>
        public static Color MixColors(Color a, Color b, float amount)
        {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * amount),
                                  (int)(a.G + (b.G - a.G) * amount),
                                  (int)(a.B + (b.B - a.B) * amount));
        }

        public static void ApplyToDialog(Form form, Theme t)
        {
            form.BackColor = t.DialogBack;
            form.ForeColor = t.DialogFore;
            ApplyToControls(form.Controls, t);
            if (form.IsHandleCreated) ApplyTitleBar(form, t);
            else form.HandleCreated += (s, e) => ApplyTitleBar(form, t);
        }

        private static void ApplyToControls(Control.ControlCollection controls, Theme t)
        {
            foreach (Control c in controls)
            {
                if (c is TextBoxBase || c is ComboBox || c is ListBox || c is UpDownBase || c is ListView)
                {
                    c.BackColor = t.InputBack;
                    c.ForeColor = t.InputFore;
                }
                else if (c is Button b)
                {
                    b.FlatStyle = FlatStyle.Flat;
                    b.BackColor = t.ButtonBack;
                    b.ForeColor = t.DialogFore;
                    b.FlatAppearance.BorderColor = MixColors(t.ButtonBack, t.DialogFore, 0.2f);
                    b.FlatAppearance.MouseOverBackColor = MixColors(t.ButtonBack, t.DialogFore, 0.1f);
                }
                ApplyToControls(c.Controls, t);
            }
        }

        /// <summary>Colours a menu and its submenus; called each time the menu opens.</summary>
        public static void ApplyToMenu(ContextMenuStrip menu, Theme t)
        {
            ApplyToStrip(menu, t);
        }

        private static void ApplyToStrip(ToolStrip strip, Theme t)
        {
            strip.Renderer = new ToolStripProfessionalRenderer(new MenuColors(t)) { RoundedEdges = false };
            strip.BackColor = t.DialogBack;
            strip.ForeColor = t.DialogFore;
            foreach (ToolStripItem item in strip.Items)
            {
                item.BackColor = t.DialogBack;
                item.ForeColor = item.Enabled ? t.DialogFore : MixColors(t.DialogFore, t.DialogBack, 0.45f);
                var sub = item as ToolStripMenuItem;
                if (sub != null && sub.HasDropDownItems) ApplyToStrip(sub.DropDown, t);
            }
        }

        private class MenuColors : ProfessionalColorTable
        {
            private readonly Theme _t;
            public MenuColors(Theme t) { _t = t; UseSystemColors = false; }
            private Color Hover { get { return MixColors(_t.DialogBack, _t.Indicator, _t.IsDark ? 0.35f : 0.15f); } }
            private Color Line { get { return MixColors(_t.DialogBack, _t.DialogFore, 0.18f); } }
            public override Color ToolStripDropDownBackground { get { return _t.DialogBack; } }
            public override Color ImageMarginGradientBegin { get { return _t.DialogBack; } }
            public override Color ImageMarginGradientMiddle { get { return _t.DialogBack; } }
            public override Color ImageMarginGradientEnd { get { return _t.DialogBack; } }
            public override Color MenuBorder { get { return Line; } }
            public override Color MenuItemBorder { get { return Hover; } }
            public override Color MenuItemSelected { get { return Hover; } }
            public override Color MenuItemSelectedGradientBegin { get { return Hover; } }
            public override Color MenuItemSelectedGradientEnd { get { return Hover; } }
            public override Color SeparatorDark { get { return Line; } }
            public override Color SeparatorLight { get { return Line; } }
            public override Color CheckBackground { get { return Hover; } }
            public override Color CheckSelectedBackground { get { return Hover; } }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>Asks Windows for a dark or light title bar; nothing without a handle.</summary>
        public static void ApplyTitleBar(Form form, Theme t)
        {
            if (form == null || !form.IsHandleCreated) return;
            // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE; older systems and other hosts have no dwmapi.
            try { int dark = t.IsDark ? 1 : 0; DwmSetWindowAttribute(form.Handle, 20, ref dark, 4); }
            catch { }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Gives a borderless text box a small inner margin on both sides, so the caret is not cut
        /// off at the edge.
        /// </summary>
        public static void FixCaretMargins(TextBox box)
        {
            Action apply = () =>
            {
                // EM_SETMARGINS with EC_LEFTMARGIN | EC_RIGHTMARGIN, 2 pixels each.
                try { SendMessage(box.Handle, 0xD3, (IntPtr)3, (IntPtr)((2 << 16) | 2)); } catch { }
            };
            if (box.IsHandleCreated) apply();
            box.HandleCreated += (s, e) => apply();
        }
    }
}
