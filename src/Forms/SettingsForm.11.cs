using System.Windows.Forms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor.Forms
{
    public partial class SettingsForm : Form
    {
        // A button that never paints the dotted focus rectangle, even when Windows
        // hands it focus on reactivation.
        private class NoFocusButton : Button
        {
            /// <summary>
            /// Returning false here suppresses the focus rectangle for every input method, keyboard
            /// focus included.
            /// </summary>
            protected override bool ShowFocusCues { get { return false; } }
        }
    }
}
