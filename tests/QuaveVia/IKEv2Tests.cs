/*
 * Tests the service's IKEv2 connects against BackendStandIn child processes. Each test points the
 * ServiceHost's environment at a backend and then starts the service. It signs in with IKEv2
 * selected and sends a connect request over the pipe. The outcome is checked twice: in the IPC
 * response, and in the backend's output lines through WaitForLine, which show what the server
 * itself saw. Environment entries must be changed before Start, as the refused-password test does.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CybeDex.Enums;
using CybeDex.Structs;
using IPC.Messages.Connections;
using Newtonsoft.Json.Linq;
using WelleRo.TeltaLix.Enums;
using Xunit;

namespace Tests.QuaveVia
{
    /// <summary>
    /// IKEv2 connections of the started service: its RAS connector dials through the stand-in of
    /// rasapi32, which reaches the backend stand-in's server on the port DefaultPortIKEv2 names;
    /// the routes go through the IP Helper stand-in.
    /// </summary>
    public class IKEv2Tests : IDisposable
    {
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly ServiceHost _service = new ServiceHost();
        /// <summary>
        /// Made only by the refused-password test; null in the others, hence the null-conditional
        /// dispose.
        /// </summary>
        private BackendStandIn _serversWithAnotherPassword;

        public IKEv2Tests()
        {
            _service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            _service.Environment["DefaultPortIKEv2"] = _backend.VpnPort.ToString();
            _service.Environment["IP_HELPER"] = "Iphlpapi";
        }

        /// <summary>
        /// The disconnect goes first, while the service and backend still run, so a tunnel left
        /// open by a failed assert is closed; Wait blocks because Dispose cannot be async.
        /// </summary>
        public void Dispose()
        {
            _service.Client?.Communicator.Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(
                new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated), CancellationToken.None, ServiceHost.Timeout).Wait();
            _service.Dispose();
            _backend.Dispose();
            _serversWithAnotherPassword?.Dispose();
        }

        [Fact]
        public async Task An_IKEv2_connect_opens_the_tunnel_on_the_server_and_a_disconnect_closes_it()
        {
            await _service.Start();
            await AlertTroubleshootingTests.SignIn(_service, Protocol.IKEv2);

            var response = await Connect();

            Assert.True(response.Succeeded, response.Error?.ToString());
            Assert.Equal(Protocol.IKEv2, response.Info.Value.Protocol);
            // The backend's own line is the proof that the tunnel reached the server, beyond the
            // service's success reply.
            _backend.WaitForLine("vpn nl2.vpn.example alice connected");
            var disconnect = await _service.Communicator.Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(
                new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated), CancellationToken.None, ServiceHost.Timeout);
            Assert.True(disconnect.Disconnected);
            _backend.WaitForLine("vpn nl2.vpn.example alice closed");
        }

        [Fact]
        public async Task A_password_the_server_refuses_fails_the_connect_with_the_RAS_authentication_error()
        {
            // The servers of a backend on which alice's password has changed since she signed in.
            _serversWithAnotherPassword = new BackendStandIn(data =>
            {
                var users = JArray.Parse(File.ReadAllText(Path.Combine(data, "users.json")));
                users[0]["password"] = "another horse";
                File.WriteAllText(Path.Combine(data, "users.json"), users.ToString());
            });
            _service.Environment["DefaultPortIKEv2"] = _serversWithAnotherPassword.VpnPort.ToString();
            await _service.Start();
            await AlertTroubleshootingTests.SignIn(_service, Protocol.IKEv2);

            var response = await Connect();

            Assert.False(response.Succeeded);
            // The code the test name calls the RAS authentication error, checked together with its
            // mapped error type.
            Assert.Equal(691, response.Error.Code);
            Assert.Equal(ConnectionErrorType.AuthenticationFailure, response.Error.ErrorType);
            _serversWithAnotherPassword.WaitForLine("vpn nl2.vpn.example alice refused");
        }

        [Fact]
        public async Task An_IKEv2_tunnel_that_the_server_closes_is_seen_to_drop()
        {
            await _service.Start();
            await AlertTroubleshootingTests.SignIn(_service, Protocol.IKEv2);
            var response = await Connect();
            Assert.True(response.Succeeded, response.Error?.ToString());
            // Subscribed before the backend is stopped, so the state change cannot be published
            // before anything listens for it.
            var dropped = _service.WaitFor<PublishConnectionStateIpcMessage>(message => message.State.Status != ConnectionStatus.Connected);

            // Killing the process also ends its VPN server's connections, which the service must
            // notice on its own.
            _backend.Stop();

            await dropped;
        }

        /// <summary>
        /// Every test here connects to "Amsterdam 2" over IKEv2; the response is returned unchecked
        /// for the caller to assert on.
        /// </summary>
        private Task<ConnectResponseIpcMessage> Connect()
        {
            return _service.Communicator.Send<ConnectRequestIpcMessage, ConnectResponseIpcMessage>(
                new ConnectRequestIpcMessage(FenlatecConnectCause.ServerSelector, CancellationToken.None, Protocol.IKEv2, new VpnServerInfo("Amsterdam 2")),
                CancellationToken.None, ServiceHost.Timeout);
        }
    }
}
