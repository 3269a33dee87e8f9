/*
 * Starts the service with its backend address set to a local backend process and drives it over
 * the pipe as the interface does. One test fetches the system alert. The others sign in, let an
 * IKEv2 connect fail, and then start, cancel or finish troubleshooting through Request messages.
 * Waiters for published messages are created before the request that should trigger them is sent.
 * Dispose sends a disconnect through the client when there is one, then stops the service and the
 * backend.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using CybeDex.Enums;
using CybeDex.Structs;
using IPC.Messages;
using IPC.Messages.Account;
using IPC.Messages.Alerts;
using IPC.Messages.AutomaticTroubleshooting;
using IPC.Messages.Connections;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using WelleRo.Utilities.Diagnostics.Tests;
using Xunit;
using Tests.WelleRo;
using Status = WelleRo.Utilities.Diagnostics.Status;

namespace Tests.QuaveVia
{
    /// <summary>
    /// The started service's system alert and automatic troubleshooting on the backend stand-in,
    /// through the pipe as the interface asks for them. Troubleshooting follows an IKEv2 attempt,
    /// which fails here (nothing answers on the IKEv2 port), and tries OpenVPN, which connects
    /// through the stand-in openvpn.
    /// </summary>
    public class AlertTroubleshootingTests : IDisposable
    {
        /// <summary>
        /// Started in the field initializer, so its address exists before the constructor passes it
        /// to the service.
        /// </summary>
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly ServiceHost _service = new ServiceHost();

        public AlertTroubleshootingTests()
        {
            _service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            // The IKEv2 port is set to a newly picked free port on which nothing is started.
            _service.Environment["DefaultPortIKEv2"] = LocalHttpServer.FreePort().ToString();
        }

        /// <summary>
        /// A connection is ended first: a stopped service leaves its openvpn running.
        /// </summary>
        public void Dispose()
        {
            // The null-conditional skips the disconnect when Client is null; Wait blocks until the
            // reply arrives or the timeout passes.
            _service.Client?.Communicator.Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(
                new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated), CancellationToken.None, ServiceHost.Timeout).Wait();
            _service.Dispose();
            _backend.Dispose();
        }

        [Fact]
        public async Task The_system_alert_is_the_backends_and_answers_the_sender()
        {
            await _service.Start("--test");
            var ui = _service.Communicator;

            // A tagged request, whose reply is matched through the tag from GetNewTag.
            var update = await ui.Send<UpdateSystemAlertIpcMessage, UpdateSystemAlertIpcMessage>(
                UpdateSystemAlertIpcMessage.Request, CancellationToken.None, ServiceHost.Timeout, ui.GetNewTag());

            Assert.True(update.UpdateSucceeded);
            // Compares the whole alert record, so all five values must equal the backend's data.
            Assert.Equal(new SystemAlertInfo(1, "The New York servers are slow while they are being upgraded.", "", HealthStatus.Degraded, false), update.SystemAlert);
        }

        [Fact]
        public async Task Troubleshooting_finds_the_protocol_that_connects_and_DisconnectVPN_ends_that_connection()
        {
            await FailWithIKEv2();
            // Both waiters exist before Start is sent.
            var succeeded = _service.WaitFor<StateUpdatedIpcMessage>(message => message.Status == Status.Succeeded);
            var connected = _service.WaitFor<PublishConnectionStateIpcMessage>(message => message.State.Status == ConnectionStatus.Connected);

            await Send(Request.Start);

            // ProtocolStatuses pairs each protocol with its status, and OpenVPN256's entry must be
            // Succeeded.
            Assert.Equal(Status.Succeeded, (await succeeded).ProtocolStatuses.Single(status => status.Item1 == Protocol.OpenVPN256).Item2);
            await connected;
            var disconnected = _service.WaitFor<PublishConnectionStateIpcMessage>(message => message.State.Status == ConnectionStatus.Disconnected);
            await Send(Request.DisconnectVPN);
            await disconnected;
            // The backend's own output confirms the tunnel was closed on its side.
            _backend.WaitForLine("vpn nl1.vpn.example alice closed");
        }

        [Fact]
        public async Task A_cancel_stops_the_troubleshooting_and_the_log_file_is_written_with_its_results()
        {
            await FailWithIKEv2();
            var trying = _service.WaitFor<StateUpdatedIpcMessage>(message => message.Status == Status.InProgress);
            var canceled = _service.WaitFor<StateUpdatedIpcMessage>(message => message.Status == Status.Canceled);
            await Send(Request.Start);
            // Cancel is sent only after an InProgress state, so a run exists to cancel.
            await trying;

            await Send(Request.Cancel);

            await canceled;
            // After Canceled, the LogFile request must publish a Completed state that still lists
            // OpenVPN256.
            var logFile = _service.WaitFor<StateUpdatedIpcMessage>(message => message.Status == Status.Completed);
            await Send(Request.LogFile);
            Assert.Contains(Protocol.OpenVPN256, (await logFile).ProtocolStatuses.Select(status => status.Item1));
        }

        /// <summary>
        /// Signs in "alice" and connects to Amsterdam 1 with IKEv2; the service asks for
        /// troubleshooting with the account's other protocols.
        /// </summary>
        private async Task FailWithIKEv2()
        {
            await _service.Start();
            await SignIn(_service, Protocol.IKEv2);
            // Created before the connect, so the Needed state it triggers can be awaited
            // afterwards.
            var needed = _service.WaitFor<StateUpdatedIpcMessage>(message => message.Status == Status.Needed);

            var response = await _service.Communicator.Send<ConnectRequestIpcMessage, ConnectResponseIpcMessage>(
                new ConnectRequestIpcMessage(FenlatecConnectCause.ServerSelector, CancellationToken.None, Protocol.IKEv2, new VpnServerInfo("Amsterdam 1")),
                CancellationToken.None, ServiceHost.Timeout);

            Assert.False(response.Succeeded);
            // After the failed IKEv2 attempt, troubleshooting must offer the account's other two
            // protocols in this order.
            Assert.Equal(new[] { Protocol.OpenVPN256, Protocol.WireGuard }, (await needed).ProtocolStatuses.Select(status => status.Item1).ToArray());
        }

        private Task Send(Request request)
        {
            return _service.Communicator.Send(new RequestIpcMessage(request), CancellationToken.None, ServiceHost.Timeout);
        }

        /// <summary>
        /// Signs in the backend stand-in's user "alice" and selects the protocol, as the interface
        /// does.
        /// </summary>
        internal static async Task SignIn(ServiceHost service, Protocol protocol)
        {
            // Registered in the default service locator before the login.
            ServiceLocator.Default.RegisterInstance<ICrypto>(new Crypto());
            await service.Login();
            var ui = service.Communicator;
            // The service publishes the setting back. Waiting for that echo means the protocol is
            // set before the caller goes on.
            var echo = service.WaitFor<SettingPublishIpcMessage<Protocol>>(message => message.Setting == "VpnProtocol");
            await ui.Send(new SettingPublishIpcMessage<Protocol>("VpnProtocol", protocol), CancellationToken.None, ServiceHost.Timeout);
            await echo;
        }
    }
}
