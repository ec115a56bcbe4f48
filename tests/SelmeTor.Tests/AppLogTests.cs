/*
 * Tests AppLog by writing an entry tagged with a fresh GUID marker and reading it back from the
 * day's log file under local application data. One test checks the line layout: a round-trip "O"
 * timestamp, then the level, then the message. The other checks that Error trims the message,
 * turns line breaks into spaces, and appends the exception text after " | ", capped at 16000
 * characters.
 */
using System.Globalization;
using Xunit;

namespace SelmeTor.Tests
{
    public class AppLogTests
    {
        // Entries from other tests share today's file, so each test finds its own by a unique marker.
        private static string EntryWith(string marker)
        {
            // Rebuilds the path of today's log file, one file per local date, named
            // app-yyyyMMdd.log.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelmeTor", "Logs", $"app-{DateTime.Now:yyyyMMdd}.log");
            // Single throws on zero or several matching lines, so each test also proves its
            // message was written exactly once.
            return File.ReadAllLines(path).Single(line => line.Contains(marker));
        }

        [Fact]
        public void InfoAppendsOneTimestampedLineToTodaysLog()
        {
            var marker = Guid.NewGuid().ToString("N");
            AppLog.Info($"registered {marker}");

            // The timestamp has no spaces, so it is parts[0]; "INFO registered marker" fills the
            // rest.
            var parts = EntryWith(marker).Split(' ');
            Assert.True(DateTimeOffset.TryParseExact(parts[0], "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
            Assert.Equal(new[] { "INFO", "registered", marker }, parts[1..]);
        }

        [Fact]
        public void ErrorFlattensTheMessageAndCapsTheExceptionAfterABar()
        {
            var marker = Guid.NewGuid().ToString("N");
            AppLog.Error($"  call {marker}\r\nfailed  ", new InvalidOperationException("boom"));
            // The message "  call X\r\nfailed  " is trimmed, and \r and \n each become a space,
            // giving "call X  failed" with two spaces. An exception that was never thrown prints
            // only "type: message".
            Assert.EndsWith($" ERROR call {marker}  failed | System.InvalidOperationException: boom", EntryWith(marker));

            var deepMarker = Guid.NewGuid().ToString("N");
            // The text is the 32-character marker plus 20000 characters, so the 16000-character
            // cap keeps the marker and the entry can still be found.
            var deep = new Exception(deepMarker + new string('x', 20000));
            AppLog.Error("deep", deep);
            Assert.EndsWith(" ERROR deep | " + deep.ToString()[..16000], EntryWith(deepMarker));
        }
    }
}
