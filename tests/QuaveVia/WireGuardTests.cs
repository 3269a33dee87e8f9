/*
 * Gives the service a BackendStandIn, a services folder under the host's Folder as
 * SERVICE_CONTROL_MANAGER_STATE, and a configuration path in WireGuardConfigFile. Each test signs
 * in with the WireGuard protocol and connects to Amsterdam 2. It judges the result from the
 * connect response, from the backend's log lines and from whether the tunnel's .service file
 * exists in that folder. The first test writes the configuration from the backend's servers.json;
 * the second leaves the file absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalroNor;
using CybeDex.Enums;
using CybeDex.Structs;
using IPC.Messages.Connections;
using Newtonsoft.Json.Linq;
using WelleRo.TeltaLix.Enums;
using Xunit;

namespace Tests.QuaveVia
{
    /// <summary>
    /// WireGuard connections of the started service: its connector has CalroNor's WireGuardService
    /// install and start the tunnel service through the stand-in of the service control manager
    /// (kept in the test's own folder), whose program runs the stand-in tunnel library on the
    /// configuration that WireGuardConfigFile names.
    /// </summary>
    public class WireGuardTests : IDisposable
    {
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly ServiceHost _service = new ServiceHost();

        public WireGuardTests()
        {
            _service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            _service.Environment["SERVICE_CONTROL_MANAGER_STATE"] = Path.Combine(_service.Folder, "services");
            _service.Environment["WireGuardConfigFile"] = Path.Combine(_service.Folder, "VelneLorWireGuard.conf");
        }

        /// <summary>
        /// The file is named from WireGuardConstants.ShortName; the tests check that it is gone
        /// after a disconnect and after a failed connect.
        /// </summary>
        private string TunnelService => Path.Combine(_service.Folder, "services", WireGuardConstants.ShortName + ".service");

        public void Dispose()
        {
            // Client is null-checked so a test that never started the service skips the
            // disconnect; Wait blocks because Dispose is synchronous, so any tunnel is torn down
            // before the host goes.
            _service.Client?.Communicator.Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(
                new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated), CancellationToken.None, ServiceHost.Timeout).Wait();
            _service.Dispose();
            _backend.Dispose();
        }

        [Fact]
        public async Task A_WireGuard_connect_runs_the_tunnel_service_on_the_server_and_a_disconnect_deletes_it()
        {
            // The configuration of alice's peer on Amsterdam 2, with that server's address and key.
            var server = JObject.Parse(File.ReadAllText(Path.Combine(BackendStandIn.Data, "servers.json")))["locations"].Single(location => (string)location["name"] == "Amsterdam 2");
            // Writes an Interface section and a Peer section; the peer's public key and endpoint
            // address come from the server's entry, and the port is the backend's VpnPort.
            File.WriteAllText(_service.Environment["WireGuardConfigFile"], "[Interface]\nPrivateKey = sFhfOrTZV5c7kVBzm1NMgTcCS2otvVtDmk1uUDuj/Rk=\nAddress = 10.70.0.2/32\n\n" +
                $"[Peer]\nPublicKey = {server.SelectToken("protocol_config.WireGuard.public_key")}\nAllowedIPs = 0.0.0.0/0\nEndpoint = {server["ip"]}:{_backend.VpnPort}\n");
            await _service.Start();
            await AlertTroubleshootingTests.SignIn(_service, Protocol.WireGuard);

            var response = await Connect();

            // The error is passed as the assertion message, so a failed connect shows why it
            // failed.
            Assert.True(response.Succeeded, response.Error?.ToString());
            _backend.WaitForLine("vpn nl2.vpn.example alice connected");
            var disconnect = await _service.Communicator.Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(
                new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated), CancellationToken.None, ServiceHost.Timeout);
            Assert.True(disconnect.Disconnected);
            _backend.WaitForLine("vpn nl2.vpn.example alice closed");
            Assert.False(File.Exists(TunnelService));
        }

        [Fact]
        public async Task A_missing_configuration_fails_the_connect_as_ConfigFileNotExist()
        {
            await _service.Start();
            await AlertTroubleshootingTests.SignIn(_service, Protocol.WireGuard);

            var response = await Connect();

            Assert.False(response.Succeeded);
            Assert.Equal((int)WireGuardErrorType.ConfigFileNotExist, response.Error.Code);
            // A failed connect must leave no tunnel service installed.
            Assert.False(File.Exists(TunnelService));
        }

        private Task<ConnectResponseIpcMessage> Connect()
        {
            return _service.Communicator.Send<ConnectRequestIpcMessage, ConnectResponseIpcMessage>(
                new ConnectRequestIpcMessage(FenlatecConnectCause.ServerSelector, CancellationToken.None, Protocol.WireGuard, new VpnServerInfo("Amsterdam 2")),
                CancellationToken.None, ServiceHost.Timeout);
        }
    }
}
