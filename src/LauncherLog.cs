/*
 * Appends timestamped lines to a size-capped log file in the launcher's data directory. Each Write
 * creates the directory, rotates an oversized file and appends one line under a single lock, and
 * keeps no file handle between calls.
 */
using System;
using System.IO;
using System.Text;
using BrilaTroCompat;

namespace SolvoVel
{
    public static class LauncherLog
    {
        public const string FileName = "launcher.log";
        /// <summary>Overrides the directory the log is written to.</summary>
        internal static string DirOverride { get; set; }
        /// <summary>Beyond this the file rotates to .1 (old .1 is dropped), so the log never grows without bound.</summary>
        public const long MaxBytes = 1024 * 1024;
        // The log lives in the launcher's data directory.
        public static string FilePath => Path.Combine(DirOverride ?? AccountStore.DefaultDataDir, FileName);

        /// <summary>
        /// Serializes writers within this process only; the process id in each line tells apart
        /// lines from several launcher processes.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>Records the exception's full text.</summary>
        public static void Error(string context, Exception ex) => Write("LỖI " + context + ": " + ex);

        public static void Write(string message)
        {
            // A logging failure must never take the caller down with it.
            try
            {
                lock (_lock)
                {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var info = new FileInfo(path);
                    // Checked before appending, so the file can pass MaxBytes by one message
                    // before it rotates.
                    if (info.Exists && info.Length > MaxBytes)
                    {
                        Compat.MoveOverwrite(path, path + ".1");
                    }
                    // Each line holds the local time to the millisecond, the process id in
                    // brackets, then the message.
                    File.AppendAllText(path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Compat.ProcessId + "] " + message + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch { }
        }

    }
}
