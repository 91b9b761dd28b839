/*
 * Loads the application icon from an embedded resource on first access and returns the same cached
 * result, an icon or null, to every later caller.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace TelmeTor.Services
{
    public static class AppIconProvider
    {
        private static Icon _icon;
        private static bool _loaded;

        public static Icon Icon
        {
            get
            {
                if (_loaded) return _icon;
                // The flag is set before the load is tried, so a missing resource or a failed load
                // is not retried and later reads return the cached null.
                _loaded = true;
                try
                {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    using (Stream s = asm.GetManifestResourceStream("TelmeTor.AppIcon.ico"))
                    {
                        if (s != null) _icon = new Icon(s);
                    }
                }
                catch
                {
                    _icon = null;
                }
                return _icon;
            }
        }
    }
}
