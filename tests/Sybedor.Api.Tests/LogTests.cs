/*
 * Checks the static Log by installing a Collector as its logger. The level letter, the text, and
 * bytes as spaced hex reach the logger, and nothing does after SetLogger(null).
 */
using System.Collections.Generic;
using Sybedor.Api.Util;
using Xunit;

namespace Sybedor.Api.Tests
{
    /// <summary>
    /// The logger is static state shared by every test that sets it, so this test is placed in the
    /// Log collection; xUnit does not run tests of one collection in parallel.
    /// </summary>
    [Collection("Log")]
    public class LogTests
    {
        internal class Collector : ILogger
        {
            public readonly List<string> Lines = new List<string>();

            public void WriteLine(string s)
            {
                lock (Lines) Lines.Add(s);
            }
        }

        [Fact]
        public void LogWritesLevelTextAndHexBytesToTheLoggerUntilItIsRemoved()
        {
            Collector collector = new Collector();
            Log.SetLogger(collector);
            Log.LogD("packet: ", new byte[] { 0x3E, 0x0A, 0xFF });
            Log.LogE("failed");
            Log.SetLogger(null);
            Log.LogI("not logged");
            lock (collector.Lines)
            {
                // Only line endings are compared because each line begins with text not checked
                // here. Each byte prints as two hex digits followed by a space, including the
                // last.
                Assert.Contains(collector.Lines, l => l.EndsWith(" <D> packet: 3E 0A FF "));
                Assert.Contains(collector.Lines, l => l.EndsWith(" <E> failed"));
                Assert.DoesNotContain(collector.Lines, l => l.Contains("not logged"));
            }
        }
    }
}
