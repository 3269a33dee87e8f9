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
using IPC.Messages.InstallDriver;
using JaltaVan.Messaging;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using Xunit;

namespace Tests.QuaveVia
{
    /// <summary>
    /// The service's own connects on the backend stand-in: the TAP adapter install it asks of the
    /// interface, a live tunnel restored after a restart, a connect on startup and a reconnect
    /// after the tunnel dies; tunnels run on the stand-in openvpn, or in test mode.
    /// </summary>
    public class ReconnectAndTapTests : IDisposable
    {
        private static readonly string Devcon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenVPN", "util", "devcon.exe");
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly ServiceHost _service = new ServiceHost();

        public ReconnectAndTapTests()
        {
            ServiceLocator.Default.RegisterInstance<ICrypto>(new Crypto());
            // Must be set before the service starts, since ServiceHost copies Environment into the
            // process only when it launches; otherwise the API address is a free port where
            // nothing answers.
            _service.Environment["API_BASE_ADDRESS"] = _backend.Address;
        }

        /// <summary>
        /// A stopped service leaves its openvpn running: the connection is ended first.
        /// </summary>
        public void Dispose()
        {
            // Client is null before a start and after a stop, and only a connected service can be
            // asked to disconnect.
            if (_service.Client != null)
            {
                _service.Communicator.Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(
                    new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated), CancellationToken.None, ServiceHost.Timeout).Wait();
            }
            _service.Dispose();
            _backend.Dispose();
            File.Delete(Devcon);
        }

        [Fact]
        public async Task A_missing_TAP_adapter_is_asked_of_the_interface_which_echoes_the_request()
        {
            // The stand-in devcon where the service looks for it, with no adapter installed.
            Directory.CreateDirectory(Path.GetDirectoryName(Devcon));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin", "OpenVPN", "util", "devcon.exe"), Devcon, true);
            // Set before SignIn starts the service, so the service and the programs it runs
            // receive this path.
            _service.Environment["TAP_STANDIN_STATE"] = Path.Combine(_service.Folder, "tap-state.txt");
            await SignIn();
            var requested = new TaskCompletionSource<RequestInstallTapIpcMessage>();
            // Registered before Connect so the request is not missed. Sending the message back
            // with its tag answers the service's request as the interface does, and TrySetResult
            // keeps a repeated request from throwing.
            _service.Communicator.Register<RequestInstallTapIpcMessage>(async (message, tag) =>
            {
                requested.TrySetResult(message);
                await _service.Communicator.Send(message, CancellationToken.None, TimeSpan.FromSeconds(15), tag);
            }, null);

            var response = await Connect();

            Assert.Equal("tapvelnelor", (await requested.Task).TapHardwareId);
            Assert.True(response.Succeeded);
        }

        [Fact]
        public async Task A_live_tunnel_is_restored_when_the_service_starts_again()
        {
            await SignIn();
            Assert.True((await Connect()).Succeeded);

            // Stop sends TERM and removes a leftover lock file so that the next start can run.
            _service.Stop();
            await _service.Start();

            await WaitUntilConnected();
            Assert.False(_backend.HasLine("alice closed"));
        }

        [Fact]
        public async Task With_connect_on_startup_the_service_connects_when_it_starts()
        {
            await SignIn("--test");
            var echo = _service.WaitFor<SettingPublishIpcMessage<bool>>(message => message.Setting == "ConnectOnStartup");
            await _service.Communicator.Send(new SettingPublishIpcMessage<bool>("ConnectOnStartup", true), CancellationToken.None, ServiceHost.Timeout);
            // Waiting for the echo makes sure the setting was taken before the service stops.
            await echo;

            _service.Stop();
            await _service.Start("--test");

            await WaitUntilConnected();
        }

        [Fact]
        public async Task A_tunnel_that_dies_is_connected_again()
        {
            await SignIn();
            await Connect();
            // Registered before the kill so that the first state other than Connected is caught.
            var dropped = _service.WaitFor<PublishConnectionStateIpcMessage>(message => message.State.Status != ConnectionStatus.Connected);

            // The stand-in openvpn that this service started, on its own management port.
            var openVpn = Directory.GetDirectories("/proc").Select(Path.GetFileName).FirstOrDefault(pid =>
                File.Exists($"/proc/{pid}/cmdline") && File.ReadAllText($"/proc/{pid}/cmdline").Contains($"127.0.0.1\0{_service.Environment["OpenVpnManagementPort"]}\0"));
            // /proc/<pid>/cmdline separates arguments with NUL bytes, so the match is the
            // management address followed by this service's own port, a free port picked per
            // ServiceHost. SIGKILL ends openvpn at once; the service then has to notice the drop
            // and reconnect on its own.
            _service.Run("kill", $"-KILL {openVpn}");

            await dropped;
            _backend.WaitForLine("alice closed");
            await WaitUntilConnected();
        }

        [Fact]
        public async Task A_disconnect_by_the_user_is_not_connected_again()
        {
            await SignIn("--test");
            await Connect();

            await _service.Communicator.Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(
                new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated), CancellationToken.None, ServiceHost.Timeout);

            // An automatic reconnect follows a drop within about a second.
            await Task.Delay(TimeSpan.FromSeconds(3));
            // Three seconds is longer than the delay before an automatic reconnect, so a
            // Disconnected state here means none was started.
            var state = await _service.Communicator.Send<PublishConnectionStateRequestIpcMessage, PublishConnectionStateIpcMessage>(
                new PublishConnectionStateRequestIpcMessage(), CancellationToken.None, ServiceHost.Timeout);
            Assert.Equal(ConnectionStatus.Disconnected, state.State.Status);
        }

        private async Task SignIn(string argument = "")
        {
            await _service.Start(argument);
            await _service.Login();
            // The waiter is registered before the send, and waiting for the echo ensures that
            // every connect after SignIn uses OpenVPN256.
            var echo = _service.WaitFor<SettingPublishIpcMessage<Protocol>>(message => message.Setting == "VpnProtocol");
            await _service.Communicator.Send(new SettingPublishIpcMessage<Protocol>("VpnProtocol", Protocol.OpenVPN256), CancellationToken.None, ServiceHost.Timeout);
            await echo;
        }

        private Task<ConnectResponseIpcMessage> Connect()
        {
            return _service.Communicator.Send<ConnectRequestIpcMessage, ConnectResponseIpcMessage>(
                new ConnectRequestIpcMessage(FenlatecConnectCause.ServerSelector, CancellationToken.None, Protocol.OpenVPN256, new VpnServerInfo("Amsterdam 1")),
                CancellationToken.None, ServiceHost.Timeout);
        }

        /// <summary>
        /// Asks for the connection state until it is connected, without a connect of its own.
        /// </summary>
        private async Task WaitUntilConnected()
        {
            // Each request may itself take up to Timeout, so the whole wait can run past the
            // deadline by up to one request.
            var deadline = DateTime.UtcNow + ServiceHost.Timeout;
            while (true)
            {
                var state = await _service.Communicator.Send<PublishConnectionStateRequestIpcMessage, PublishConnectionStateIpcMessage>(
                    new PublishConnectionStateRequestIpcMessage(), CancellationToken.None, ServiceHost.Timeout);
                if (state.State.Status == ConnectionStatus.Connected)
                    return;
                // Once the deadline has passed, this fails with the last reported state; otherwise
                // it asks again after 200 ms.
                Assert.True(DateTime.UtcNow < deadline, $"Still {state.State} after {ServiceHost.Timeout}.");
                await Task.Delay(200);
            }
        }
    }
}
