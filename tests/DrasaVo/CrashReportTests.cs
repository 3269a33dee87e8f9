/*
 * Starts the interface with --test against a service host whose XDG_DATA_HOME lies in the test's
 * folder, so crash reports land where the test can inspect them. One test writes a report, signs
 * in, and waits for the backend to log the report and for the file to go. The other test turns
 * reports off and checks that no crash folder appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using Tests.QuaveVia;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The interface's crash reports: written by its crash report manager into the user's local
    /// application data (XDG_DATA_HOME, here under the test's folder), and sent by the service to the
    /// backend stand-in's contact API when the interface asks, on its first account information.
    /// </summary>
    public class CrashReportTests : IDisposable
    {
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly UiHost _ui;
        private readonly string _crashData;

        public CrashReportTests()
        {
            var service = new ServiceHost();
            service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            service.Environment["XDG_DATA_HOME"] = Path.Combine(service.Folder, "user");
            // This is where the reports are expected: VelneLor/CrashData under XDG_DATA_HOME.
            _crashData = Path.Combine(service.Folder, "user", "VelneLor", "CrashData");
            _ui = new UiHost(service);
        }

        public void Dispose()
        {
            _ui.Dispose();
            _backend.Dispose();
        }

        [Fact]
        public async Task A_crash_report_of_the_interface_is_sent_by_the_service_once_the_account_is_known_and_then_removed()
        {
            await _ui.Start("--test");
            _ui.Resolve<ICrashReportManager>().GenerateCrashReport(new InvalidOperationException("crashed"), TimeSpan.FromSeconds(90.7));
            var report = Directory.GetFiles(_crashData).Single();
            // A duration of 90.7 seconds is written as 90, and the check also holds if the
            // fraction follows.
            Assert.Contains("AppDuration: 90", File.ReadAllText(report));

            await _ui.Resolve<IAccountService>().Login("alice", UiHost.Secure("correct horse"));

            _backend.WaitForLine($"contact bug from 1001 with {Path.GetFileName(report)}");
            // The file is removed after the send, so it is polled every 100 ms until it is gone or
            // ServiceHost.Timeout runs out.
            var deadline = DateTime.UtcNow + ServiceHost.Timeout;
            while (File.Exists(report) && DateTime.UtcNow < deadline)
                await Task.Delay(100);
            Assert.False(File.Exists(report));
        }

        [Fact]
        public async Task With_crash_reports_turned_off_the_interface_writes_none()
        {
            await _ui.Start("--test");
            Assert.True(await _ui.Resolve<ISimpleSettingsService>().SetCrashReportsAreEnabled(false));

            _ui.Resolve<ICrashReportManager>().GenerateCrashReport(new InvalidOperationException("crashed"), TimeSpan.Zero);

            // Not even the CrashData folder is created.
            Assert.False(Directory.Exists(_crashData));
        }
    }
}
