/*
 * Handles the move from a legacy product name to the current one. It picks the data folder and may
 * rename the legacy folder, and it rebases stored paths that point at old locations. When running
 * from the legacy install folder, it copies itself to the new install location, moves the startup
 * entry and shortcuts, and relaunches from there. AllowDataMove must be set before
 * ResolveDataFolder is called, and that method reports what it did through MigrationNote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace TelmeTor.Services
{
    public static class BrandMigration
    {
        public const string Name = "TelmeTor";
        public const string LegacyName = "AspHub";
        /// <summary>
        /// While this is false, an existing legacy data folder is used where it is rather than
        /// being renamed.
        /// </summary>
        public static bool AllowDataMove;
        /// <summary>
        /// Set by ResolveDataFolder to describe a move, a postponement or a failure. It is left
        /// unchanged when no move was needed.
        /// </summary>
        public static string MigrationNote;

        private static string LocalAppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        public static string DataDir
        {
            get { return Path.Combine(LocalAppData, Name); }
        }

        public static string LegacyDataDir
        {
            get { return Path.Combine(LocalAppData, LegacyName); }
        }

        public static string LegacyInstallDir
        {
            get { return Path.Combine(LocalAppData, "Programs", LegacyName); }
        }

        public static string LegacyExe
        {
            get { return Path.Combine(LegacyInstallDir, LegacyName + ".exe"); }
        }

        public static string ResolveDataFolder()
        {
            try
            {
                // The checks run in order. An existing new folder wins, and with no legacy folder
                // the new path is returned even if it does not exist yet.
                if (Directory.Exists(DataDir)) return DataDir;
                if (!Directory.Exists(LegacyDataDir)) return DataDir;
                // The rename is not attempted while the legacy app's named mutex exists, and the
                // legacy folder stays in use for this run.
                if (!AllowDataMove || LegacyInstanceRunning()) return LegacyDataDir;
                Exception last = null;
                // The rename is retried up to 12 times, 500 ms apart, which is about six seconds
                // of waiting. After that the data stays in the legacy folder for this run and the
                // last error goes into the note.
                for (int i = 0; i < 12; i++)
                {
                    try
                    {
                        Directory.Move(LegacyDataDir, DataDir);
                        // After the rename, a BrowserExtension subfolder is moved back under the
                        // legacy path. That is where BrowserExtension.Folder looks first.
                        KeepManualExtensionInPlace();
                        MigrationNote = "Data folder moved: " + LegacyDataDir + " -> " + DataDir;
                        return DataDir;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        Thread.Sleep(500);
                    }
                }
                MigrationNote = "Data folder move postponed: " + (last == null ? "" : last.Message);
                return LegacyDataDir;
            }
            catch (Exception ex)
            {
                MigrationNote = "Data folder check failed: " + ex.Message;
                // This fallback returns the legacy folder only when it exists and the new one does
                // not.
                return Directory.Exists(LegacyDataDir) && !Directory.Exists(DataDir) ? LegacyDataDir : DataDir;
            }
        }

        private static void KeepManualExtensionInPlace()
        {
            try
            {
                string ext = Path.Combine(DataDir, "BrowserExtension");
                if (!Directory.Exists(ext)) return;
                // The rename just removed the legacy folder, so it is recreated to receive the
                // extension subfolder.
                Directory.CreateDirectory(LegacyDataDir);
                Directory.Move(ext, Path.Combine(LegacyDataDir, "BrowserExtension"));
            }
            catch { }
        }

        private static bool LegacyInstanceRunning()
        {
            try
            {
                Mutex m;
                // This only tests whether the legacy app's named mutex exists. The handle is
                // released at once, nothing is acquired, and any error counts as not running.
                if (Mutex.TryOpenExisting("AspHub_SingleInstance_Mutex", out m))
                {
                    m.Dispose();
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Rewrites a path segment "\103 AspHub\" to "\103 TelmeTor\", but only if the rewritten
        /// folder exists; otherwise returns the input.
        /// </summary>
        public static string FixSharedFolder(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            string legacyMark = "\\" + "103 " + LegacyName + "\\";
            string newMark = "\\" + "103 " + Name + "\\";
            // Only the first occurrence is replaced, and the match ignores case. For example,
            // ...\103 <legacy>\Reports becomes ...\103 <current>\Reports when that folder exists.
            int idx = path.IndexOf(legacyMark, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return path;
            string candidate = path.Substring(0, idx) + newMark + path.Substring(idx + legacyMark.Length);
            // If checking for the folder throws, the original path is kept.
            try { return Directory.Exists(candidate) ? candidate : path; } catch { return path; }
        }

        public static string FixDataPath(string path, string baseFolder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(baseFolder)) return path;
            // The trailing backslash makes the prefix match whole folder names, so a sibling
            // folder whose name merely starts with the legacy name is not rebased.
            string legacy = LegacyDataDir.TrimEnd('\\') + "\\";
            // A path under the legacy data folder is rebased onto baseFolder unless baseFolder is
            // that legacy folder. For example, <legacy>\settings\a.json becomes
            // <baseFolder>\settings\a.json.
            if (path.StartsWith(legacy, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(baseFolder.TrimEnd('\\'), LegacyDataDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(baseFolder, path.Substring(legacy.Length));
            }
            return path;
        }

        public static bool RunInstallMigration(string[] argv)
        {
            try
            {
                // This returns false unless the running exe's folder equals the legacy install
                // folder. A true result means a new process was started from the new install
                // folder.
                if (!SamePath(System.Windows.Forms.Application.StartupPath, LegacyInstallDir)) return false;
                string newExe = UpdateManager.InstalledExe;
                Version cur = UpdateManager.CurrentVersion;
                Version installed = UpdateManager.GetExeVersion(newExe);
                // Files are copied only when no exe is installed at the new location or its
                // version is older than the running one, so a newer install there is not
                // overwritten.
                if (installed == null || installed < cur)
                {
                    CopyFolder(System.Windows.Forms.Application.StartupPath, UpdateManager.InstallDir);
                    // The folder copy carries the exe under its own name; under the old name it is
                    // copied again as the new exe, over an older one.
                    if (!string.Equals(Path.GetFileName(System.Windows.Forms.Application.ExecutablePath), Path.GetFileName(newExe), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(System.Windows.Forms.Application.ExecutablePath, newExe, true);
                        string cfg = System.Windows.Forms.Application.ExecutablePath + ".config";
                        if (File.Exists(cfg)) File.Copy(cfg, newExe + ".config", true);
                    }
                }
                // Even when copying was skipped, an existing newer exe is used for the startup
                // entry, the shortcuts and the relaunch.
                if (!File.Exists(newExe)) return false;
                MoveStartupEntry(newExe);
                MoveShortcuts(newExe);
                // The first element of argv is dropped. The rest are each quoted with
                // UpdateManager.Quote and joined with spaces.
                string allRest = string.Join(" ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Skip(argv ?? new string[0], 1), UpdateManager.Quote).ToArray());
                Process.Start(new ProcessStartInfo(newExe, allRest) { UseShellExecute = false, WorkingDirectory = UpdateManager.InstallDir });
                return true;
            }
            catch { return false; }
        }

        private static void MoveStartupEntry(string newExe)
        {
            try
            {
                // Only a startup value under the legacy name is replaced. The new value launches
                // the new exe with --minimized, and then the old value is deleted.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (key == null || key.GetValue(LegacyName) == null) return;
                    key.SetValue(Name, "\"" + newExe + "\" --minimized");
                    key.DeleteValue(LegacyName, false);
                }
            }
            catch { }
        }

        private static void MoveShortcuts(string newExe)
        {
            string[] dirs = new string[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            };
            foreach (string dir in dirs)
            {
                try
                {
                    string oldLnk = Path.Combine(dir, LegacyName + ".lnk");
                    if (!File.Exists(oldLnk)) continue;
                    // This runs for the desktop and Start-menu Programs folders. A legacy shortcut
                    // is deleted only after its replacement was saved, so a failed creation leaves
                    // the old one in place.
                    bool ok = CreateShortcut(Path.Combine(dir, Name + ".lnk"), newExe);
                    if (ok) File.Delete(oldLnk);
                }
                catch { }
            }
        }

        public static bool CreateShortcut(string lnk, string exe)
        {
            try
            {
                // The WScript.Shell COM object is used through late binding. The method returns
                // false if it is not registered or if any call fails, and the icon is the exe's
                // first icon.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return false;
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exe) });
                st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// This is a recursive copy that overwrites existing files. It skips .log files and any
        /// subfolder named teams or logs at every depth, and any copy error propagates to the
        /// caller.
        /// </summary>
        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
            {
                string name = Path.GetFileName(f);
                if (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;
                File.Copy(f, Path.Combine(to, name), true);
            }
            foreach (string d in Directory.GetDirectories(from))
            {
                string name = Path.GetFileName(d);
                if (string.Equals(name, "teams", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "logs", StringComparison.OrdinalIgnoreCase)) continue;
                CopyFolder(d, Path.Combine(to, name));
            }
        }

        private static bool SamePath(string a, string b)
        {
            try
            {
                // Full paths are compared ignoring case and a trailing backslash. A path that
                // cannot be resolved counts as different.
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
