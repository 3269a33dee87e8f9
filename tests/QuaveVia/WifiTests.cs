/*
 * Starts the service with the repository's bin folder at the front of PATH and WIFI_STANDIN_STATE
 * set to wifi.txt in the host's Folder, so the netsh it runs reads its networks from that text
 * file. The constructor writes two saved profiles, Home and Office, and the tests change the
 * current network by appending a connected line. The connect tests first sign in through
 * AlertTroubleshootingTests.SignIn and turn on ConnectOnUnknownWifi. They then watch the
 * connection state that the service publishes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CybeDex.Enums;
using IPC.Messages;
using IPC.Messages.Connections;
using IPC.Messages.WiFi;
using Xunit;

namespace Tests.QuaveVia
{
    /// <summary>
    /// The started service's Wi-Fi jobs, through the pipe as the interface asks for them, on the
    /// stand-in netsh (in bin/, put on the service's PATH) and its networks in a state file; a
    /// network is joined only while signed in, on the backend stand-in.
    /// </summary>
    public class WifiTests : IDisposable
    {
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly ServiceHost _service = new ServiceHost();
        private readonly string _networks;

        public WifiTests()
        {
            _networks = Path.Combine(_service.Folder, "wifi.txt");
            // Four levels up from the test binaries' folder, then bin; it is joined to PATH with
            // ':' so it is searched before the rest.
            var bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin"));
            _service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            _service.Environment["WIFI_STANDIN_STATE"] = _networks;
            _service.Environment["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
            // Each line holds a keyword and a network name; the profile lines are what the first
            // test expects as the available networks.
            File.WriteAllLines(_networks, new[] { "profile Home", "profile Office" });
        }

        public void Dispose()
        {
            _service.Dispose();
            _backend.Dispose();
        }

        [Fact]
        public async Task The_saved_networks_are_published_as_the_available_networks()
        {
            await _service.Start("--test");

            var available = await _service.Communicator.Send<PublishAvailableNetworksIpcMessage, PublishAvailableNetworksIpcMessage>(
                PublishAvailableNetworksIpcMessage.Request, CancellationToken.None, ServiceHost.Timeout);

            Assert.Equal(new[] { "Home", "Office" }, available.Networks);
        }

        [Fact]
        public async Task A_trusted_network_is_added_and_removed_and_the_list_returned_to_the_sender()
        {
            await _service.Start("--test");
            var ui = _service.Communicator;

            // Each send takes a fresh tag from GetNewTag, and the reply holds the whole trusted
            // list after the change.
            var added = await ui.Send<PublishTrustedNetworksChangedIpcMessage, PublishTrustedNetworksIpcMessage>(
                new PublishTrustedNetworksChangedIpcMessage(new[] { "Home", "Office" }, null), CancellationToken.None, ServiceHost.Timeout, ui.GetNewTag());
            Assert.Equal(new[] { "Home", "Office" }, added.Networks);

            // The second argument lists names to remove: Home goes, and Office, added above,
            // stays.
            var removed = await ui.Send<PublishTrustedNetworksChangedIpcMessage, PublishTrustedNetworksIpcMessage>(
                new PublishTrustedNetworksChangedIpcMessage(null, new[] { "Home" }), CancellationToken.None, ServiceHost.Timeout, ui.GetNewTag());
            Assert.Equal(new[] { "Office" }, removed.Networks);
        }

        [Fact]
        public async Task Joining_an_unknown_network_connects()
        {
            await ConnectOnUnknownWifi();
            // Waits for Connected after the file reports joining Cafe, which is in neither the
            // saved nor the trusted list.
            var connected = _service.WaitFor<PublishConnectionStateIpcMessage>(message => message.State.Status == ConnectionStatus.Connected);

            File.AppendAllLines(_networks, new[] { "connected Cafe" });

            await connected;
        }

        [Fact]
        public async Task Joining_a_trusted_network_does_not_connect()
        {
            await ConnectOnUnknownWifi();
            var ui = _service.Communicator;
            await ui.Send<PublishTrustedNetworksChangedIpcMessage, PublishTrustedNetworksIpcMessage>(
                new PublishTrustedNetworksChangedIpcMessage(new[] { "Home" }, null), CancellationToken.None, ServiceHost.Timeout, ui.GetNewTag());
            // Matches any status other than Disconnected, so a state on the way to connecting
            // would also count as an attempt.
            var attempt = _service.WaitFor<PublishConnectionStateIpcMessage>(message => message.State.Status != ConnectionStatus.Disconnected);

            File.AppendAllLines(_networks, new[] { "connected Home" });

            // The network is polled every 2 seconds.
            Assert.NotSame(attempt, await Task.WhenAny(attempt, Task.Delay(TimeSpan.FromSeconds(6))));
        }

        private async Task ConnectOnUnknownWifi()
        {
            await _service.Start("--test");
            await AlertTroubleshootingTests.SignIn(_service, Protocol.OpenVPN256);
            var echo = _service.WaitFor<SettingPublishIpcMessage<bool>>(message => message.Setting == "ConnectOnUnknownWifi");
            await _service.Communicator.Send(new SettingPublishIpcMessage<bool>("ConnectOnUnknownWifi", true), CancellationToken.None, ServiceHost.Timeout);
            // Awaiting the echo confirms the setting is on before the test changes the network.
            Assert.True((await echo).Value);
        }
    }
}
