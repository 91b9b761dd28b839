/*
 * Holds one named color theme: its key, display name, dark flag and colors for the sidebar,
 * content, dialogs, inputs and buttons.
 */
using System.Drawing;

namespace TelmeTor.Services
{
    public class Theme
    {
        public string Key, DisplayName;
        public bool IsDark;
        public Color SidebarBack, SidebarBottomBack, SelectedBack, HoverBack, Indicator, SidebarFore;
        public Color ContentBack, ContentFore;
        public Color DialogBack, DialogFore, InputBack, InputFore;
        public Color ButtonBack;
    }
}
