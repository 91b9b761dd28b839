/*
 * Appends timestamped lines to one log file per day in a logs folder under the data folder, and
 * deletes old log files on request. The methods swallow their own I/O failures.
 */
using System;
using System.IO;

namespace TelmeTor.Services
{
    public static class AppLog
    {
        private static readonly object Sync = new object();

        public static string LogsFolder
        {
            get { return Path.Combine(ServiceStore.BaseFolder, "logs"); }
        }

        public static void CleanupOld(int days)
        {
            try
            {
                if (!Directory.Exists(LogsFolder)) return;
                // Files last written before now minus the given days are deleted. With days of 7,
                // a file last written 8 days ago is removed.
                DateTime cutoff = DateTime.Now.AddDays(-days);
                foreach (string path in Directory.GetFiles(LogsFolder, "*.log"))
                {
                    if (File.GetLastWriteTime(path) < cutoff) File.Delete(path);
                }
            }
            catch { }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string where, Exception ex)
        {
            Write("ERROR", where + ": " + (ex == null ? "(null)" : ex.ToString()));
        }

        private static void Write(string level, string message)
        {
            try
            {
                // The shared lock stops concurrent writers in this process from interleaving their
                // appends to the same file.
                lock (Sync)
                {
                    Directory.CreateDirectory(LogsFolder);
                    // The file name comes from the current date, so each day's lines go to a new
                    // file. Each line starts with the time of day and the level in brackets.
                    string file = Path.Combine(LogsFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                    File.AppendAllText(file,
                        DateTime.Now.ToString("HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
