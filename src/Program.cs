using System;
using System.Linq;
using System.Windows.Forms;
using TelmeTor.Services;

namespace TelmeTor
{
    /// <summary>
    /// Entry point: updater helper mode, install migration, single-instance check, self-install
    /// from network or download, staged-update handoff, then the main window.
    /// </summary>
    static class Program
    {
        const string MutexName = "TelmeTor_SingleInstance_Mutex";
        const string ShowEventName = "TelmeTor_ShowWindow_Event";

        /// <summary>
        /// Polls for up to about 20 seconds (80 tries of 250 ms) until the old process's mutex is
        /// gone, so a restarted copy does not lose the single-instance race to the one that is
        /// exiting.
        /// </summary>
        static void WaitForPreviousInstance()
        {
            for (int i = 0; i < 80; i++)
            {
                System.Threading.Mutex m;
                bool exists = System.Threading.Mutex.TryOpenExisting(MutexName, out m);
                if (!exists) return;
                m.Dispose();
                System.Threading.Thread.Sleep(250);
            }
        }

        [STAThread]
        static void Main()
        {
            string[] rawArgs = Environment.GetCommandLineArgs();

            // الوضع المساعد للتحديث
            if (rawArgs.Length > 1 && rawArgs[1] == "--apply-update")
            {
                UpdateManager.RunUpdaterMode(rawArgs);
                return;
            }

            // وضع التثبيت/التحويل من العلامة القديمة: يُقرر الوضع ثم يخرج
            UpdateManager.WaitForRunningUpdate();
            // When the migration handles this launch it decides the mode itself and this process
            // exits without showing any window.
            if (BrandMigration.RunInstallMigration(rawArgs)) return;
            BrandMigration.AllowDataMove = true;

            // ابحث عن نسخة مفتوحة مسبقاً
            if (rawArgs.Any(a => a == "--restart")) WaitForPreviousInstance();
            bool createdNew;
            using (var mutex = new System.Threading.Mutex(true, MutexName, out createdNew))
            {
                // Another copy owns the mutex: hand the arguments to it and exit instead of
                // opening a second window.
                if (!createdNew)
                {
                    // نحاول تمرير الملفات/الأوامر إلى النسخة المفتوحة بدلاً من غلقها
                    string[] argsToSend = Environment.GetCommandLineArgs().Skip(1).ToArray();
                    if (CommandPipe.Send(argsToSend))
                        return;

                    // لم تستجب النافذة (مشغولة أو علقت): أيقظها للظهور بدلاً من الغلق الصامت.
                    try
                    {
                        // Reached only when the pipe send fails; setting the named event makes the
                        // running copy's watcher thread bring its window to front.
                        using (var ev = System.Threading.EventWaitHandle.OpenExisting(ShowEventName))
                            ev.Set();
                    }
                    catch { /* النسخة المفتوحة غير متوفرة؛ الغلق الصامت حينها مقبول */ }
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Keep a safe default if settings failed to load.
                try { L.Init(SettingsStore.Load().Language); } catch { L.Init("ar"); }

                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) => AppLog.Error("UI", e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => AppLog.Error("AppDomain", e.ExceptionObject as Exception);
                AppLog.CleanupOld(30);
                if (BrandMigration.MigrationNote != null) AppLog.Info(BrandMigration.MigrationNote);

                // تنظيف بقايا أي محدّث سابق مؤقت
                UpdateManager.CleanupTempUpdaters();

                // Register protocol
                UrlProtocol.Register();

                // الشرط المبدئي: توافر WebView2
                if (!WebView2Check.EnsureRuntime()) return;

                // نسخة الشبكة تثبّت نفسها محلياً أولاً ثم تعمل من مجلد التثبيت مباشرة.
                if (UpdateManager.IsRunningFromNetwork() && !UpdateManager.IsRunningFromInstallDir() && UpdateManager.InstallLocallyFromNetwork())
                {
                    string[] passArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
                    // Released before starting the installed copy so that copy can take the mutex;
                    // otherwise it would see this process as the running instance and forward to
                    // it.
                    mutex.ReleaseMutex();
                    UpdateManager.StartInstalledCopy(passArgs);
                    return;
                }

                if (UpdateManager.IsRunningFromDownload() && UpdateManager.InstallLocallyFromDownload())
                {
                    string[] passArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
                    mutex.ReleaseMutex();
                    UpdateManager.StartInstalledCopy(passArgs);
                    return;
                }

                // تنظيف تحديث مُطبّق بالفعل
                if (UpdateManager.IsRunningFromInstallDir())
                {
                    var staged = UpdateManager.GetStagedVersion();
                    // These flags mean the updater has just run; if the staged version is still
                    // newer than the running one, the install did not take effect.
                    bool post = rawArgs.Any(a => a == "--updated" || a == "--update-failed");

                    // Records the failure once, so the same staged version is not retried on every
                    // launch.
                    if (staged != null && staged > UpdateManager.CurrentVersion && post && !UpdateManager.HasFailed(staged))
                        UpdateManager.MarkFailed(staged, "الإصدار لم يتغيّر بعد التثبيت");

                    if (staged != null && staged > UpdateManager.CurrentVersion)
                    {
                        // يوجد تحديث أحدث جاهز — أعده للمحدّث وانقل له الوسيطات
                        string passArgs = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Where(a => a != "--updated" && a != "--update-failed").Select(UpdateManager.Quote));
                        // Only a fresh launch with a version that has not failed hands over to the
                        // updater; if the launch fails, startup continues with the current
                        // version.
                        if (!post && !UpdateManager.HasFailed(staged) && UpdateManager.LaunchUpdater(true, ("--updated " + passArgs).Trim()))
                            return;
                    }
                    else if (staged != null)
                    {
                        // النسخة الحالية ليست أقدم مما في مجلد التحضير — نظّفه.
                        UpdateManager.ClearStaging();
                    }
                }

                // تحميل النافذة مرة واحدة وإحضارها للواجهة عند طلب نسخة أخرى
                using (var showEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName))
                {
                    var form = new MainForm();

                    // خيط منفصل ينتظر الأمر ويرسله إلى واجهة العرض (بدل تشغيل برنامج ثانٍ)
                    var showThread = new System.Threading.Thread(() =>
                    {
                        try
                        {
                            // Auto-reset event: each Set wakes exactly one wait, and the loop ends
                            // when the handle is disposed and WaitOne throws.
                            while (showEvent.WaitOne())
                            {
                                if (form.IsDisposed) break;
                                // BeginInvoke marshals onto the UI thread, because this runs on a
                                // background thread.
                                form.BeginInvoke(new Action(form.BringToFrontFromOtherInstance));
                            }
                        }
                        catch { }
                    }) { IsBackground = true };
                    showThread.Start();

                    // Pipe commands also arrive off the UI thread; a form that is already closed
                    // ignores them.
                    CommandPipe.StartServer(args =>
                    {
                        if (form.IsDisposed) return;
                        try { form.BeginInvoke(new Action(() => form.HandleExternalCommand(args))); } catch { }
                    });

                    Application.Run(form);
                }
            }
        }
    }
}
