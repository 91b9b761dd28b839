using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using TelmeTor;

namespace TelmeTor.Services
{
    /// <summary>
    /// Checks for the Microsoft Edge WebView2 Runtime before letting the UI load.
    /// The program is now ready for people who DON'T have WebView2 installed: we don't
    /// just throw a raw exception message, we explain and offer a direct download.
    /// </summary>
    public static class WebView2Check
    {
        const string DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

        public static bool EnsureRuntime()
        {
            try
            {
                // Passing null twice asks for the installed Evergreen runtime; an empty version is
                // treated like not found.
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                if (!string.IsNullOrEmpty(version))
                {
                    AppLog.Info("WebView2 Runtime " + version);
                    return true;
                }
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                AppLog.Error("WebView2Check (not installed)", ex);
            }
            catch (Exception ex)
            {
                AppLog.Error("WebView2Check", ex);
                // Some other problem (corrupt runtime, missing file inside this build, etc.).
                // Don't pretend it's "the runtime is missing" — that sends people off downloading
                // something they already have, while the real error stays buried in a log file.
                MessageBox.Show(L.F("تعذّر تشغيل WebView2:\n{0}: {1}\n\nغالباً المشكلة في ملفات TelmeTor وليس في Windows. أعد بناء البرنامج أو نسخه كاملاً (مع مجلد runtimes).\nالتفاصيل في السجل:\n{2}", ex.GetType().Name, ex.Message, AppLog.LogsFolder), "TelmeTor",
                    MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, L.MsgOptions);
                return false;
            }

            DialogResult r = MessageBox.Show(L.T("برنامج TelmeTor يحتاج Microsoft Edge WebView2 Runtime، وهو غير مثبت على هذا الجهاز.\n\nهل تريد فتح صفحة التنزيل؟"), "TelmeTor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, L.MsgOptions);
            if (r == DialogResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true }); }
                catch { }
            }
            // Returns false even when the download page opens: the app still can't run without the
            // runtime.
            return false;
        }
    }
}
