using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TelmeTor.Services
{
    /// <summary>Starting with Windows: the per-user Run key entry, as UpdateManager writes it.</summary>
    public static class StartupManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void Apply(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (key == null) return;
                if (enabled) key.SetValue("TelmeTor", "\"" + Application.ExecutablePath + "\" --minimized");
                else key.DeleteValue("TelmeTor", false);
                // The legacy entry would start a second copy.
                key.DeleteValue("AspHub", false);
            }
        }
    }
}
