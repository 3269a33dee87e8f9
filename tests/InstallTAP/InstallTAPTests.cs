/*
 * Runs InstallTAP.exe under Mono with bin first on PATH and TAP_STANDIN_STATE naming a temporary
 * file. The file is seeded with one device line and one service line from an earlier install. The
 * test checks that the output reports the tap0901 service stopping, that the exit code is zero,
 * and that the file ends with two device lines and two service lines in a fixed order.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests.InstallTAP
{
    public class InstallTAPTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName already creates the file; Dispose deletes it.
        /// </summary>
        readonly string state = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(state);
        }

        [Fact]
        public void Replaces_both_adapters_on_the_stand_in()
        {
            // An adapter and its driver service from an earlier install.
            File.WriteAllLines(state, new[] { "device\tROOT\\NET\\0007\ttap0901\tFalse\tTAP-Windows Adapter V8", "service\ttap0901\tTrue" });
            string bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin"));
            // Standard input comes from /dev/null, so any read of it gets end of input at once.
            var start = new ProcessStartInfo("sh", $"-c 'exec mono \"{bin}/InstallTAP.exe\" </dev/null'") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["TAP_STANDIN_STATE"] = state;
            start.EnvironmentVariables["PATH"] = bin + ":" + start.EnvironmentVariables["PATH"];
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // program.
                Assert.Contains("tap0901 service stopped.", process.StandardOutput.ReadToEnd());
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }

            // The earlier 0007 device is gone; the devices numbered 0000 and 0001 and their
            // services must appear in exactly this order.
            Assert.Equal(new[]
            {
                "device\tROOT\\NET\\0000\ttapvelnelor\tTrue\tTAP-VelneLor Adapter V9",
                "device\tROOT\\NET\\0001\ttap0901\tTrue\tTAP-Windows Adapter V9",
                "service\ttapvelnelor\tTrue",
                "service\ttap0901\tTrue",
            }, File.ReadAllLines(state));
        }
    }
}
