/*
 * Starts a BackendStandIn, points the service at it through API_BASE_ADDRESS and runs the service
 * in test mode, then checks how it handles the release feed and crash files. Every test first
 * calls Start, which builds the backend with optionally edited data, launches the service and
 * returns a waiter for the update announcement. Results are read from pipe messages, from the
 * backend's log lines and from files under the host's Folder. Each test instance registers a
 * Crypto in the global ServiceLocator.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using CybeDex.Enums;
using CybeDex.Structs;
using IPC.Messages;
using IPC.Messages.Account;
using IPC.Messages.Connections;
using IPC.Messages.Updates;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using Xunit;

namespace Tests.QuaveVia
{
    /// <summary>
    /// Updates, reinstalls and crash reports of the started service in test mode, on the backend
    /// stand-in (its feed: releases 0.0.0, the version of the service built here, and 1.0.0).
    /// </summary>
    public class UpdatesAndCrashReportsTests : IDisposable
    {
        private readonly ServiceHost _service = new ServiceHost();
        /// <summary>
        /// Assigned only in Start, so a test can edit the backend's data before it starts; Dispose
        /// allows it to be null.
        /// </summary>
        private BackendStandIn _backend;

        public UpdatesAndCrashReportsTests()
        {
            ServiceLocator.Default.RegisterInstance<ICrypto>(new Crypto());
        }

        public void Dispose()
        {
            _service.Dispose();
            _backend?.Dispose();
        }

        [Fact]
        public async Task A_newer_release_is_downloaded_and_announced_when_the_interface_connects()
        {
            // Start returns a task whose result is the waiter, so the first await finishes startup
            // and the second waits for the announcement.
            var update = await Start();

            var info = await update;

            Assert.Equal("1.0.0", info.UpgradeInfo.NewVersionNumber);
            Assert.False(info.UpgradeInfo.IsForceUpdateRequired);
            Assert.True(info.UpgradeInfo.IsOSSupported);
            // The downloaded release must sit under the Updates folder inside the host's Folder,
            // and its text must name 1.0.0 rather than the running version.
            Assert.StartsWith(Path.Combine(_service.Folder, "VelneLor", "Updates"), info.UpgradeInfo.AvailableRelease.LocalFilePath);
            Assert.Contains("VelneLor 1.0.0", File.ReadAllText(info.UpgradeInfo.AvailableRelease.LocalFilePath));
        }

        [Fact]
        public async Task A_required_update_refuses_a_connect()
        {
            // Before the backend starts, every quoted 0.0.0 in its releases.json becomes 0.9.0;
            // with that feed the test expects the announcement to mark the update as forced.
            var update = await Start(data => File.WriteAllText(Path.Combine(data, "releases.json"),
                File.ReadAllText(Path.Combine(data, "releases.json")).Replace("\"0.0.0\"", "\"0.9.0\"")));
            Assert.True((await update).UpgradeInfo.IsForceUpdateRequired);
            await _service.Login();
            // Registered after login and before the connect, so it waits for a forced-update
            // message that follows the connect request.
            var refusal = _service.WaitFor<UpdateAvailableIpcStateMessage>(message => message.UpgradeInfo.IsForceUpdateRequired);

            await _service.Communicator.Send(new ConnectRequestIpcMessage(FenlatecConnectCause.ServerSelector, CancellationToken.None, Protocol.OpenVPN256, new VpnServerInfo("New York")),
                CancellationToken.None, ServiceHost.Timeout);

            await refusal;
            var state = await _service.Communicator.Send<PublishConnectionStateRequestIpcMessage, PublishConnectionStateIpcMessage>(
                new PublishConnectionStateRequestIpcMessage(), CancellationToken.None, ServiceHost.Timeout);
            Assert.Equal(ConnectionStatus.Disconnected, state.State.Status);
        }

        [Fact]
        public async Task A_reinstall_downloads_the_running_versions_installer_and_tells_the_interface_where()
        {
            await Start();
            var reinstall = _service.WaitFor<ReinstallRequiredIpcStateMessage>(_ => true);

            await _service.Communicator.Send(new ReinstallRequestIpcMessage(), CancellationToken.None, ServiceHost.Timeout);

            // The installer text names 0.0.0, the running version, and not the newer 1.0.0 from
            // the feed.
            Assert.Contains("VelneLor 0.0.0", File.ReadAllText((await reinstall).InstallerPath));
        }

        [Fact]
        public async Task Crash_reports_are_sent_to_the_contact_api_and_then_removed()
        {
            await Start();
            await _service.Login();
            // The crash file is placed in CrashData under the user folder that the request names.
            var crash = Path.Combine(_service.Folder, "user", "CrashData", "crash.log");
            Directory.CreateDirectory(Path.GetDirectoryName(crash));
            File.WriteAllText(crash, "crashed");

            await _service.Communicator.Send(new ProcessCrashReportsRequestIpcMessage(Path.Combine(_service.Folder, "user")), CancellationToken.None, ServiceHost.Timeout);

            _backend.WaitForLine("contact bug from 1001 with crash.log");
            // The file may be removed some time after the upload, so it is polled every 100 ms
            // until it is gone or ServiceHost.Timeout has passed.
            var deadline = DateTime.UtcNow + ServiceHost.Timeout;
            while (File.Exists(crash) && DateTime.UtcNow < deadline)
                await Task.Delay(100);
            Assert.False(File.Exists(crash));
        }

        /// <summary>
        /// Starts the backend stand-in (with its data edited) and the service, and gives the update
        /// that the service announces on the interface's connect.
        /// </summary>
        private async Task<Task<UpdateAvailableIpcStateMessage>> Start(Action<string> editData = null)
        {
            _backend = new BackendStandIn(editData);
            _service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            await _service.Start("--test");
            // Returned without being awaited, so callers can log in or send requests before they
            // wait for the announcement.
            return _service.WaitFor<UpdateAvailableIpcStateMessage>(_ => true);
        }

    }
}
