/*
 * Checks two loggers and one exception type. The file logger should write a scope's START and END
 * lines with level prefixes and the caller's class and method, drop Debug lines, and write a
 * two-inner aggregate exception as two ERROR entries. The console logger should format its
 * arguments and also drop Debug. The console test swaps Console.Out for a StringWriter and
 * restores it in finally.
 */
using System;
using System.IO;
using Log;
using Xunit;

namespace Tests.Log
{
    public class LogTests
    {
        [Fact]
        public void FileLogger_writes_leveled_lines_inside_a_logical_scope()
        {
            // A GUID-named file in the temp folder gives this test a log of its own.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            FileLogger.Configure(path);
            var logger = FileLogger.Instance;

            using (logger.LogicalScope(AlertLevels.Info, "Outer"))
            {
                logger.Log(AlertLevels.Warning, "inside");
                logger.Log(AlertLevels.Debug, "hidden");
            }
            logger.LogAggregateException(AlertLevels.Error, new AggregateException(new Exception("a"), new Exception("b")), "failed");

            var text = File.ReadAllText(path);
            // The scope's START line and the Warning line inside it both carry the calling test's
            // class and method; Warning is written as WARN.
            Assert.Contains("INFO  +-- LogTests.FileLogger_writes_leveled_lines_inside_a_logical_scope() - START", text);
            Assert.Contains("WARN  +-- LogTests.FileLogger_writes_leveled_lines_inside_a_logical_scope() - inside", text);
            Assert.Contains(" - END", text);
            Assert.DoesNotContain("hidden", text);
            // Splitting on ERROR yields one more piece than there are occurrences. Two inner
            // exceptions must give exactly two ERROR entries, that is, three pieces.
            Assert.Equal(2, text.Split(new[] { "ERROR" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void ConsoleLogger_writes_to_the_console_and_formats_arguments()
        {
            var original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                ConsoleLogger.Instance.Log(AlertLevels.Info, "server {0} on port {1}", "a", 443);
                ConsoleLogger.Instance.Log(AlertLevels.Debug, "never printed");
            }
            finally
            {
                // Restored in finally so a throwing log call does not leave the console redirected
                // for later tests.
                Console.SetOut(original);
            }

            Assert.Contains("server a on port 443", writer.ToString());
            Assert.DoesNotContain("never printed", writer.ToString());
        }

        [Fact]
        public void KnownException_keeps_its_level_and_prints_only_its_message()
        {
            // Typed as KnownException so LogLevel, IgnoreSentry and ToString are checked through
            // the base type.
            KnownException e = new CommunicatorInstanceIsNotConnectedException("down", new Exception("inner"));

            Assert.Equal(AlertLevels.Warn, e.LogLevel);
            Assert.True(e.IgnoreSentry);
            Assert.Equal("down", e.ToString());
        }
    }
}
