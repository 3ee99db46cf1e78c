/*
 * Writes timestamped lines to a single log file chosen at startup, trying the preferred folder
 * first and then the application data folder. Initialize must run first, because until a path is
 * chosen, Info, Warn and Error silently drop their messages. A lock keeps appends from different
 * threads apart, and every failure is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace Elnolix.Launcher.Services
{
    public static class Log
    {
        private static readonly object Sync = new object();
        private static string _path;

        public static string FilePath => _path;

        /// <summary>Prefer the given folder; fall back to the application data folder.</summary>
        public static void Initialize(string preferredFolder)
        {
            string[] candidates =
            {
                Path.Combine(preferredFolder, "Launcher.log"),
                Path.Combine(AppPaths.DataFolder, "Launcher.log")
            };
            foreach (string path in candidates)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var file = new FileInfo(path);
                    // A log over 1 MB (1,048,576 bytes) is emptied at startup rather than rotated,
                    // so the size cap is applied only when a new session begins.
                    if (file.Exists && file.Length > 1024 * 1024)
                    {
                        File.WriteAllText(path, string.Empty);
                    }
                    // Appending nothing proves the location is writable before it is chosen. If
                    // this throws, the loop moves on to the next candidate.
                    File.AppendAllText(path, string.Empty);
                    _path = path;
                    break;
                }
                catch
                {
                    // Try the next location.
                }
            }
        }

        public static void Info(string message) => Write("INFO", message);
        public static void Warn(string message) => Write("WARN", message);
        /// <summary>
        /// When an exception is given, its full ToString text, including type, message and stack
        /// trace, is added after " | ".
        /// </summary>
        public static void Error(string message, Exception ex = null) => Write("FAIL", ex == null ? message : message + " | " + ex);

        private static void Write(string level, string message)
        {
            if (_path == null) return;
            try
            {
                lock (Sync)
                {
                    // Each entry is one CRLF-terminated line holding the local time, the level and
                    // the message, for example "[...] WARN Launcher prefs read failed: ...".
                    File.AppendAllText(_path, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1} {2}\r\n", DateTime.Now, level, message), Encoding.UTF8);
                }
            }
            catch
            {
                // Logging must never throw into the caller.
            }
        }
    }
}
