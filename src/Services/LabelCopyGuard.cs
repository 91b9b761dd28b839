using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TelmeTor.Services
{
    // A double-click on a static label copies its text to the clipboard,
    // overwriting clipboards with label text nobody asked for.
    // WM_LBUTTONDBLCLK is swallowed at the window level for every label
    // (link labels excepted).
    public static class LabelCopyGuard
    {
        private static readonly HashSet<Label> _hooked = new HashSet<Label>();
        private static readonly HashSet<Control> _watched = new HashSet<Control>();

        public static void Apply(Control root)
        {
            if (root == null) return;
            try
            {
                Label lbl = root as Label;
                // HashSet.Add returning false stops a label from being hooked twice when Apply
                // runs on it again.
                if (lbl != null && !(lbl is LinkLabel) && _hooked.Add(lbl))
                {
                    // Removing the label on Disposed keeps the static set from holding dead
                    // labels.
                    lbl.Disposed += delegate { _hooked.Remove(lbl); };
                    // The Hook is not stored anywhere; it is reached through the handlers it
                    // attaches to the label.
                    new Hook(lbl);
                }
                // Controls added after construction (runtime grids and tiles)
                // get the same treatment as they arrive.
                if (!_watched.Contains(root))
                {
                    _watched.Add(root);
                    root.ControlAdded += delegate(object s, ControlEventArgs e) { Apply(e.Control); };
                    root.Disposed += delegate { _watched.Remove(root); };
                }
                foreach (Control child in root.Controls) Apply(child);
            }
            catch { }
        }

        private class Hook : NativeWindow
        {
            private const int WM_LBUTTONDBLCLK = 0x0203;
            private readonly Label _label;

            public Hook(Label label)
            {
                _label = label;
                // The handle is attached now if it already exists, and attached again whenever the
                // label recreates it.
                if (label.IsHandleCreated) AssignHandle(label.Handle);
                label.HandleCreated += delegate
                {
                    try { AssignHandle(_label.Handle); } catch { }
                };
                label.HandleDestroyed += delegate
                {
                    try { ReleaseHandle(); } catch { }
                };
            }

            protected override void WndProc(ref Message m)
            {
                // Dropping the message before the label's window procedure sees it is what stops
                // the copy; single clicks still go through.
                if (m.Msg == WM_LBUTTONDBLCLK) { m.Result = IntPtr.Zero; return; }
                base.WndProc(ref m);
            }
        }
    }
}
