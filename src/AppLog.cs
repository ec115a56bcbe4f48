/*
 * Appends timestamped lines to a per-day file under the user's local application data folder. One
 * lock serializes writes within the process, and every failure is swallowed so callers are never
 * affected.
 */
using System;
using System.IO;
using System.Text;

namespace SelmeTor
{
    public static class AppLog
    {
        private static readonly object Sync = new();
        private static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelmeTor", "Logs");

        public static void Info(string message) => Write("INFO", message, null);
        public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

        private static void Write(string level, string message, Exception? exception)
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);
                // The message's line breaks become spaces so it stays on its timestamped line;
                // exception text appended after it keeps its own line breaks and is cut at 16,000
                // characters.
                var line = new StringBuilder()
                    .Append(DateTimeOffset.Now.ToString("O")).Append(' ')
                    .Append(level).Append(' ')
                    .Append(message.Replace('\r', ' ').Replace('\n', ' ').Trim());
                if (exception is not null)
                {
                    var details = exception.ToString();
                    if (details.Length > 16000) details = details[..16000];
                    line.Append(" | ").Append(details);
                }
                line.AppendLine();

                // The file name follows the local date, so entries written after midnight go to a
                // new file.
                var path = Path.Combine(LogDirectory, $"app-{DateTime.Now:yyyyMMdd}.log");
                lock (Sync) File.AppendAllText(path, line.ToString(), Encoding.UTF8);
            }
            catch
            {
                // Logging must never break telephony.
            }
        }
    }
}
