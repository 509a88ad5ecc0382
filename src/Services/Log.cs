/*
 * Appends timestamped, level-tagged lines to log.txt under the user's AppData folder. All three
 * entry points go through Write, which holds one lock. Once the file passes 1,000,000 bytes, it is
 * moved to log.txt.old, replacing any earlier one, before the next append.
 */
using System;
using System.IO;

namespace FenneNex.Services
{
    /// <summary>Small append-only log so problems are not silent.</summary>
    public static class Log
    {
        /// <summary>
        /// Serialises the rotate-and-append steps across threads in this process.
        /// </summary>
        private static readonly object Gate = new();
        public static string FilePath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneNex", "log.txt");

        public static void Info(string msg) => Write("INFO", msg);
        public static void Warn(string msg) => Write("WARN", msg);
        /// <summary>
        /// The exception's full ToString, including the stack trace, is appended to the message.
        /// </summary>
        public static void Error(string msg, Exception ex = null) =>
            Write("ERROR", ex == null ? msg : $"{msg}: {ex}");

        private static void Write(string level, string msg)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    var fi = new FileInfo(FilePath);
                    // The size check runs before appending, so the file can grow slightly past the
                    // limit.
                    if (fi.Exists && fi.Length > 1_000_000)
                    {
                        var old = FilePath + ".old";
                        // File.Move throws if the destination exists, so the older backup is
                        // removed first.
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(FilePath, old);
                    }
                    File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}");
                }
            }
            catch { /* logging must never break the app */ }
        }
    }
}
