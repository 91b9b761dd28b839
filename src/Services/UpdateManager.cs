/*
 * Keeps a per-user install of the app under LocalApplicationData\Programs\TelmeTor in step with a
 * shared folder. When started from a network share or a downloaded folder it copies itself there,
 * adds shortcuts and repoints any login entry, and StartInstalledCopy can then start that copy.
 * While running, CheckAndStage copies a newer shared release into a versioned staging folder and
 * writes ready.txt only after the copy is verified. LaunchUpdater or LaunchApplyScript later copy
 * that staged folder over the install once this process exits. The detached updater holds a named
 * mutex during the copy, which WaitForRunningUpdate waits on, and failed.txt records a version
 * that could not be applied.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TelmeTor.Models;

namespace TelmeTor.Services
{
    public static class UpdateManager
    {
        /// <summary>
        /// RunUpdaterMode holds this mutex while it copies files, and WaitForRunningUpdate waits on
        /// it before the app starts or writes settings.
        /// </summary>
        public const string UpdatingMutexName = "TelmeTor_Updating_Mutex";

        /// <summary>
        /// Top-level folder names skipped by CopyAppFiles and RecentlyModified, compared
        /// case-insensitively, so per-machine data under them is neither copied nor mistaken for a
        /// publish in progress.
        /// </summary>
        private static readonly string[] ExcludedDirs = new[] { "teams", "logs" };

        public static string InstallDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TelmeTor");
        public static string InstalledExe => Path.Combine(InstallDir, "TelmeTor.exe");

        /// <summary>
        /// Holds ready.txt, failed.txt and one subfolder per staged version, for example
        /// update\1.3.0.0.
        /// </summary>
        private static string StagingRoot => Path.Combine(ServiceStore.BaseFolder, "update");
        private static string ReadyFile => Path.Combine(StagingRoot, "ready.txt");

        /// <summary>
        /// Used by Unblock to delete the Zone.Identifier alternate stream by passing the file name
        /// with a ":Zone.Identifier" suffix; the return value is ignored, so files without the
        /// stream are simply left as they are.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool DeleteFile(string name);

        // ---------- running from network vs local ----------
        public static bool IsNetworkPath(string path)
        {
            try
            {
                // A UNC path such as \\server\share counts as network; otherwise the drive root
                // decides, so a mapped drive letter also counts.
                if (string.IsNullOrEmpty(path)) return false;
                if (path.StartsWith(@"\\")) return true;
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Network;
            }
            catch { return false; }
        }

        public static bool IsRunningFromInstallDir()
        {
            return SamePath(Application.StartupPath, InstallDir);
        }

        public static bool IsRunningFromNetwork()
        {
            return IsNetworkPath(Application.StartupPath);
        }

        private static bool SamePath(string a, string b)
        {
            // Trailing backslashes are trimmed so C:\X\ and C:\X compare equal; any path error
            // counts as not equal.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // install locally so there is no competition with the shortcut, then relaunch from local
        public static bool InstallLocallyFromNetwork()
        {
            string net = Application.StartupPath;
            try
            {
                var s = SettingsStore.Load();
                // Saving the share as SharedFolder means later update checks read new releases
                // from the same network copy the user launched.
                s.SharedFolder = net;   // keep updating from this network copy
                SettingsStore.Save(s);

                Version local = GetExeVersion(InstalledExe);
                // Copies only when nothing is installed or the installed file version is older, so
                // a newer local install is never downgraded.
                if (local == null || local < CurrentVersion) CopyAppFiles(net, InstallDir);

                CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs)));
                FixStartupEntry();
                AppLog.Info("Installed locally from " + net + " to " + InstallDir);
                // Success is judged by the installed exe existing afterwards, so a copy skipped
                // because the local version is already newer still returns true.
                return File.Exists(InstalledExe);
            }
            catch (Exception ex) { AppLog.Error("InstallLocally", ex); return false; }
        }

        // ---------- running from a download (e.g. OneDrive) vs local ----------

        // True when the app was launched from an ordinary folder (Downloads, Desktop...)
        // rather than the install folder or a network share, containing the app files.
        public static bool IsRunningFromDownload()
        {
            try
            {
                // The checks run in order and the first match decides: install or network folder,
                // then a .pdb marking a build folder, then a teams folder, then the WebView2 DLL
                // that a full set of app files carries.
                string src = Application.StartupPath;
                if (IsRunningFromInstallDir() || IsRunningFromNetwork()) return false;
                if (File.Exists(Path.Combine(src, "TelmeTor.pdb"))) return false;   // dev build
                if (Directory.Exists(Path.Combine(src, "teams"))) return false;   // support folder next to exe
                if (!File.Exists(Path.Combine(src, "Microsoft.Web.WebView2.Core.dll"))) return false;
                return true;
            }
            catch { return false; }
        }

        // Install locally from a download so there is no OneDrive dependency.
        public static bool InstallLocallyFromDownload()
        {
            string src = Application.StartupPath;
            try
            {
                Version local = GetExeVersion(InstalledExe);          // null if none installed
                if (local == null || local < CurrentVersion)          // replace if missing or older
                {
                    // Same version rule as the network install; Unblock runs only on a fresh copy,
                    // and it clears marks across the whole install folder, not just the new files.
                    CopyAppFiles(src, InstallDir);
                    Unblock(InstallDir);
                }

                CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs)));
                FixStartupEntry();
                AppLog.Info("Installed locally from download " + src + " to " + InstallDir);
                return File.Exists(InstalledExe);
            }
            catch (Exception ex) { AppLog.Error("InstallFromDownload", ex); return false; }
        }

        // Remove "downloaded from the internet" marks so Windows doesn't complain later.
        private static void Unblock(string folder)
        {
            try
            {
                foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    DeleteFile(f + ":Zone.Identifier");
            }
            catch { }
        }

        private static void FixStartupEntry()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key == null) return;
                    // Only rewrites an existing login entry under either name, so users who never
                    // enabled start-at-login don't gain one.
                    if (key.GetValue("TelmeTor") == null && key.GetValue("AspHub") == null) return;  // not started at login
                    // Points the entry at the installed exe with --minimized and then drops the
                    // AspHub value, leaving a single TelmeTor entry.
                    key.SetValue("TelmeTor", "\"" + InstalledExe + "\" --minimized");
                    if (key.GetValue("AspHub") != null) key.DeleteValue("AspHub", false);          // legacy entry
                }
            }
            catch { }
        }

        private static void CreateShortcut(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string lnk = Path.Combine(folder, "TelmeTor.lnk");
                // The WScript.Shell COM object is created and driven through late-bound
                // InvokeMember calls; if the ProgID is not registered the shortcut is silently
                // skipped, and other failures are logged rather than thrown.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type sct = sc.GetType();
                sct.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { InstalledExe });
                sct.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { InstallDir });
                // ",0" selects the first icon embedded in the exe.
                sct.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { InstalledExe + ",0" });
                sct.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            catch (Exception ex) { AppLog.Error("CreateShortcut", ex); }
        }

        public static void StartInstalledCopy(string[] args)
        {
            // Each argument is re-quoted with QuoteArg so paths with spaces or trailing
            // backslashes reach the new process unchanged; null args give an empty command line.
            string a = string.Join(" ", (args ?? new string[0]).Select(QuoteArg));
            Process.Start(new ProcessStartInfo(InstalledExe, a) { UseShellExecute = false, WorkingDirectory = InstallDir });
        }

        // ---------- versions ----------
        public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version;

        public static Version GetExeVersion(string exePath)
        {
            try
            {
                if (!File.Exists(exePath)) return null;
                var fvi = FileVersionInfo.GetVersionInfo(exePath);
                // Built from the four file-version fields, so it compares directly with other
                // Version values; a missing or unreadable file gives null.
                return new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
            }
            catch { return null; }
        }

        public static Version GetSharedVersion(string sharedFolder)
        {
            if (string.IsNullOrWhiteSpace(sharedFolder)) return null;
            // Falls back to AspHub.exe so a share still holding the old release name is still
            // detected.
            return GetExeVersion(Path.Combine(sharedFolder, "TelmeTor.exe"))
                   ?? GetExeVersion(Path.Combine(sharedFolder, "AspHub.exe")); // legacy release name
        }

        // True if any file was written recently -> a publish is likely mid-copy
        private static bool RecentlyModified(string folder)
        {
            try
            {
                // Any file written in the last 60 seconds outside teams and logs counts; an
                // enumeration error returns true, so an unreadable share is treated as unstable
                // and nothing is staged.
                DateTime limit = DateTime.Now.AddSeconds(-60);
                return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                    .Where(f => !IsInExcludedDir(folder, f))
                    .Any(f => File.GetLastWriteTime(f) > limit);
            }
            catch { return true; }
        }

        // ---------- staging ----------
        public static Version GetStagedVersion()
        {
            try
            {
                if (!File.Exists(ReadyFile)) return null;
                Version v;
                // Text that does not parse as a Version gives null, the same as having nothing
                // staged.
                return Version.TryParse(File.ReadAllText(ReadyFile).Trim(), out v) ? v : null;
            }
            catch { return null; }
        }

        private static string StagedDir(Version v) => Path.Combine(StagingRoot, v.ToString());

        public static string StagingFolder => StagingRoot;

        public static string StagedFolder(Version v) { return StagedDir(v); }

        /// <summary>
        /// Clears any failure record first, so a version staged again is not skipped by HasFailed.
        /// </summary>
        public static void MarkStaged(Version v)
        {
            ClearFailure();
            Directory.CreateDirectory(StagingRoot);
            File.WriteAllText(ReadyFile, v.ToString());
        }

        // Called from a background thread. Stages a newer version if one is available
        // and the shared copy is stable. Returns the staged version or null.
        public static Version CheckAndStage(string sharedFolder)
        {
            Version shared = GetSharedVersion(sharedFolder);
            if (shared == null || shared <= CurrentVersion) return null;

            Version staged = GetStagedVersion();
            if (staged != null && staged >= shared) return staged;          // already have it

            if (RecentlyModified(sharedFolder)) return null;                 // being published, retry later

            string dir = StagedDir(shared);
            // Deleting the old target first keeps files from an earlier partial copy out of the
            // new staging folder.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            CopyAppFiles(sharedFolder, dir);

            // verify the copy is complete and matches the advertised version
            Version copied = GetExeVersion(Path.Combine(dir, "TelmeTor.exe"))
                             ?? GetExeVersion(Path.Combine(dir, "AspHub.exe"));
            // Version != compares values; a missing exe gives null, which also fails here, and the
            // incomplete folder is left for the next attempt to delete.
            if (copied != shared) return null;

            // re-check stability after copying; discard if source changed mid-copy
            if (RecentlyModified(sharedFolder) || GetSharedVersion(sharedFolder) != shared)
            {
                try { Directory.Delete(dir, true); } catch { }
                return null;
            }

            ClearFailure();
            File.WriteAllText(ReadyFile, shared.ToString());
            AppLog.Info("Update staged: " + shared);
            return shared;
        }

        private static bool IsInExcludedDir(string root, string file)
        {
            // Example: root C:\share\ and file C:\share\logs\a.txt give rel logs\a.txt and first
            // segment logs, which is excluded; a file directly in the root has no separator and is
            // never excluded.
            string rel = file.Substring(root.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
            int i = rel.IndexOfAny(new[] { '\\', '/' });
            if (i < 0) return false;
            string first = rel.Substring(0, i);
            return ExcludedDirs.Any(x => string.Equals(x, first, StringComparison.OrdinalIgnoreCase));
        }

        private static string FailedFile { get { return Path.Combine(StagingRoot, "failed.txt"); } }

        // Remember that this version failed to apply, so we don't retry every launch
        public static void MarkFailed(Version v, string reason)
        {
            try
            {
                Directory.CreateDirectory(StagingRoot);
                // Format is version, local timestamp and reason on separate lines; HasFailed reads
                // only the first line.
                File.WriteAllText(FailedFile, v + "\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n" + reason);
            }
            catch { }
        }

        public static bool HasFailed(Version v)
        {
            try
            {
                if (v == null || !File.Exists(FailedFile)) return false;
                string first = File.ReadAllLines(FailedFile).FirstOrDefault();
                Version f;
                // Only an exact version match counts, so a newer release staged later is still
                // tried.
                return first != null && Version.TryParse(first.Trim(), out f) && f == v;
            }
            catch { return false; }
        }

        public static void ClearFailure()
        {
            try { if (File.Exists(FailedFile)) File.Delete(FailedFile); } catch { }
        }

        // Runs the detached updater from a temp copy (so it can replace this exe).
        // If relaunch is true, the updater relaunches the app afterwards.
        public static bool LaunchUpdater(bool relaunch, string relaunchArgs)
        {
            Version staged = GetStagedVersion();
            if (staged == null) return false;
            // Updates apply only to the install folder, so a copy running from a share or download
            // never overwrites itself.
            if (!IsRunningFromInstallDir()) return false;

            string src = StagedDir(staged);
            if (!Directory.Exists(src)) return false;

            try
            {
                // A random eight-character suffix gives each run its own folder; the
                // TelmeTorUpdater_ prefix is what CleanupTempUpdaters later removes.
                string tempRoot = Path.Combine(Path.GetTempPath(), "TelmeTorUpdater_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(tempRoot);
                // only copy the exe + its runtime files, not the whole app folder
                foreach (string f in Directory.GetFiles(InstallDir))
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    // Running the updater from this temp copy leaves the install folder's exe and
                    // DLLs free to be overwritten once this process exits.
                    if (ext == ".exe" || ext == ".dll" || ext == ".config")
                        File.Copy(f, Path.Combine(tempRoot, Path.GetFileName(f)), true);
                }

                // Argument order after --apply-update is src, dst, pid, relaunch flag, relaunch
                // args, version, matching the indexes RunUpdaterMode reads from index 2 onward.
                string args = "--apply-update " + QuoteArg(src) + " " + QuoteArg(InstallDir) + " "
                              + Process.GetCurrentProcess().Id + " " + (relaunch ? "1" : "0") + " "
                              + QuoteArg(relaunchArgs ?? "--updated")
                              + " " + QuoteArg(staged.ToString());
                Process.Start(new ProcessStartInfo(
                    Path.Combine(tempRoot, Path.GetFileName(Application.ExecutablePath)), args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = tempRoot
                });
                AppLog.Info("Updater launched for " + staged + (relaunch ? " (relaunch)" : ""));
                return true;
            }
            catch (Exception ex) { AppLog.Error("LaunchUpdater", ex); MarkFailed(staged, ex.Message); return false; }
        }

        // If an updater is applying right now, wait for it to finish before we
        // start or write settings ourselves. This prevents a lost update.
        public static void WaitForRunningUpdate()
        {
            // Waits first on the mutex name used by the older AspHub updater, then on the current
            // one.
            WaitForUpdatingMutex("AspHub_Updating_Mutex"); // legacy updater
            try
            {
                // OpenExisting throws when no updater is running, which the catch turns into an
                // immediate return; otherwise this waits up to 60 seconds.
                using (Mutex m = Mutex.OpenExisting(UpdatingMutexName))
                {
                    bool got = false;
                    // An abandoned mutex still grants ownership, so it is released like a normal
                    // acquire; the mutex is only waited on, never held.
                    try { got = m.WaitOne(60000); } catch (AbandonedMutexException) { got = true; }
                    if (got) m.ReleaseMutex();
                }
            }
            catch { }
        }

        private static void WaitForUpdatingMutex(string name)
        {
            try
            {
                using (Mutex m = Mutex.OpenExisting(name))
                {
                    bool got = false;
                    try { got = m.WaitOne(60000); } catch (AbandonedMutexException) { got = true; }
                    if (got) m.ReleaseMutex();
                }
            }
            catch { }
        }

        public static void CleanupTempUpdaters()
        {
            try
            {
                // Only updater folders created more than a day ago are removed, so a folder an
                // updater may still be running from is left alone.
                DateTime limit = DateTime.Now.AddDays(-1);
                foreach (string d in Directory.GetDirectories(Path.GetTempPath(), "AspHubUpdater_*")
                                              .Concat(Directory.GetDirectories(Path.GetTempPath(), "TelmeTorUpdater_*")))
                {
                    try { if (Directory.GetCreationTime(d) < limit) Directory.Delete(d, true); } catch { }
                }
            }
            catch { }
        }

        // Entry point of the detached updater. Runs the file copy with retries,
        // then (optionally) relaunches the app. Log every step so failures are visible.
        public static void RunUpdaterMode(string[] argv)
        {
            // argv: src dst pid relaunch relaunchArgs [version]
            string src = argv.Length > 2 ? argv[2] : null;
            string dst = argv.Length > 3 ? argv[3] : null;
            // A missing or non-numeric pid becomes 0.
            int pid; int.TryParse(argv.Length > 4 ? argv[4] : "0", out pid);
            bool relaunch = argv.Length > 5 && argv[5] == "1";
            string relaunchArgs = argv.Length > 6 ? argv[6] : "--updated";
            Version appliedVersion;
            // A missing or unparsable version leaves appliedVersion null, which suppresses the
            // failure record.
            Version.TryParse(argv.Length > 7 ? argv[7] : "", out appliedVersion);

            Mutex updating = null;   // created up front so we always release it
            try
            {
                // announce to other instances that an update is in progress
                bool createdNew;
                // Created before the copy so instances started meanwhile block in
                // WaitForRunningUpdate; if creation fails the update still proceeds without the
                // mutex.
                updating = new Mutex(true, UpdatingMutexName, out createdNew);
            }
            catch { updating = null; }

            try
            {
                // wait for the app to exit
                try { Process.GetProcessById(pid).WaitForExit(60000); } catch { }
                // give Windows a moment to actually exit/clean up after exit
                Thread.Sleep(800);

                // retry copy a few times (file/DLL locks can linger briefly after exit)
                Exception last = null;
                bool ok = false;
                // Up to 15 attempts with a one-second pause after each failure; CopyAppFiles
                // overwrites files, so a retry finishes a copy that stopped halfway.
                for (int attempt = 0; attempt < 15 && !ok; attempt++)
                {
                    try { CopyAppFiles(src, dst); ok = true; }
                    catch (Exception ex) { last = ex; Thread.Sleep(1000); }
                }

                if (ok) { AppLog.Info("Update applied: " + (appliedVersion == null ? "" : appliedVersion.ToString())); }
                else
                {
                    AppLog.Error("ApplyUpdate", last);
                    if (appliedVersion != null) MarkFailed(appliedVersion, last == null ? "" : last.Message);
                    // Example: "--updated --minimized" becomes "--update-failed --minimized" and
                    // "--minimized" becomes "--update-failed --minimized"; on failure the app is
                    // always relaunched so it can report the result.
                    string rest = (relaunchArgs ?? "").StartsWith("--updated")
                        ? relaunchArgs.Substring("--updated".Length) : " " + relaunchArgs;
                    relaunchArgs = ("--update-failed" + rest).Trim();
                    relaunch = true;
                }

                // release the lock BEFORE relaunching so the new instance can acquire it
                if (updating != null) { try { updating.ReleaseMutex(); } catch { } updating.Dispose(); updating = null; }

                if (relaunch)
                {
                    string exe = Path.Combine(dst, "TelmeTor.exe");
                    // After the first update following the rename the install may still hold only
                    // AspHub.exe.
                    if (!File.Exists(exe)) exe = Path.Combine(dst, "AspHub.exe"); // first update after rename
                    Process.Start(new ProcessStartInfo(exe, relaunchArgs)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = dst
                    });
                }
            }
            catch (Exception ex) { AppLog.Error("UpdaterMode", ex); }
            finally
            {
                // Releases on any exception path; the normal path has already set updating to
                // null.
                if (updating != null) { try { updating.ReleaseMutex(); } catch { } updating.Dispose(); }
            }
        }

        /// <summary>
        /// Three results: null for a blank or missing folder or an unexpected error, false for
        /// access or IO errors, true when a test file could be written and deleted.
        /// </summary>
        public static bool? IsFolderWritable(string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
                // The machine name in the file name keeps computers testing the same share at the
                // same moment from colliding.
                string test = Path.Combine(folder, "__telmetor_write_test_" + Environment.MachineName + ".tmp");
                File.WriteAllText(test, "x");
                File.Delete(test);
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
            catch { return null; }
        }

        public static void ClearStaging()
        {
            // Removes ready.txt, failed.txt and every staged version together.
            try { if (Directory.Exists(StagingRoot)) Directory.Delete(StagingRoot, true); }
            catch { }
        }

        // ---------- copy ----------
        private static void CopyAppFiles(string from, string to)
        {
            // Recursive and overwriting; .log files are skipped at every level, and teams and logs
            // folders are skipped wherever they appear. Errors are not caught here, so callers
            // decide whether to retry or give up.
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
                if (ExcludedDirs.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase))) continue;
                CopyAppFiles(d, Path.Combine(to, name));
            }
        }

        // PowerShell-style script; waits for pid to exit, robocopies src over dst, relaunches exe.
        public static bool LaunchApplyScript(bool relaunch, string relaunchArgs)
        {
            Version staged = GetStagedVersion();
            if (staged == null) return false;
            // Same preconditions as LaunchUpdater, but the copy is done by a hidden PowerShell
            // script running robocopy instead of a temp copy of the exe.
            if (!IsRunningFromInstallDir()) return false;

            string src = StagedDir(staged);
            if (!Directory.Exists(src)) return false;

            int pid = Process.GetCurrentProcess().Id;
            string script =
                "$ErrorActionPreference = 'SilentlyContinue'\n" +
                "$p = Get-Process -Id " + pid + "\n" +
                "if ($p) { $p.WaitForExit(60000) | Out-Null }\n" +
                "Start-Sleep -Milliseconds 800\n" +
                "$ok = $false\n" +
                "for ($i = 0; $i -lt 15 -and -not $ok; $i++) {\n" +
                "  robocopy " + PsQuote(src) + " " + PsQuote(InstallDir) + " /E /R:2 /W:1 /NP /NFL /NDL /NJH /NJS | Out-Null\n" +
                "  if ($LASTEXITCODE -lt 8) { $ok = $true } else { Start-Sleep -Seconds 1 }\n" +
                "}\n" +
                (relaunch ? "Start-Process -FilePath " + PsQuote(InstalledExe) +
                            " -ArgumentList " + PsQuote(relaunchArgs ?? "--updated") + "\n" : "");

            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces, so the script needs no command-line escaping.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            Process.Start(new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            AppLog.Info("Applying update " + staged + (relaunch ? " (relaunch)" : ""));
            return true;
        }

        // Build a full argument list (e.g. for UpdateWindow to launch TelmeTor.exe)
        public static string Quote(string s) { return QuoteArg(s); }

        private static string PsQuote(string s)
        {
            // PowerShell single-quoted strings escape a quote by doubling it, so O'Brien becomes
            // 'O''Brien'; null becomes ''.
            return "'" + (s ?? "").Replace("'", "''") + "'";
        }

        // Windows command-line quoting (CommandLineToArgvW rules) so paths
        // with backslashes and spaces survive the argument chain intact.
        private static string QuoteArg(string s)
        {
            // An empty or null value becomes "" so it still counts as one argument.
            if (string.IsNullOrEmpty(s)) return "\"\"";
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in s)
            {
                if (c == '\\') { backslashes++; }
                else if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); backslashes = 0; }
                else { sb.Append('\\', backslashes); sb.Append(c); backslashes = 0; }
            }
            sb.Append('\\', backslashes * 2);
            return sb.Append('"').ToString();
        }
    }
}
