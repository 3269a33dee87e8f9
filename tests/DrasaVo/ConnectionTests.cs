/*
 * Drives the interface's connection and servers services against a service host pointed at a
 * BackendStandIn, after signing in alice over OpenVPN-256. Each test builds its backend, service
 * and interface in SignIn rather than in a constructor, so a test can first edit the backend's
 * data files. Tests set up message waits before the action, await them afterwards, and check the
 * backend's log lines for what reached the VPN side.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CybeDex.Enums;
using CybeDex.Structs;
using DrasaVo.Core.Services;
using DrasaVo.Messages;
using DrasaVo.Messages.Data;
using Newtonsoft.Json.Linq;
using Tests.QuaveVia;
using WelleRo.TeltaLix.Enums;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The interface's connection and servers services on the started service and the backend
    /// stand-in, connecting over OpenVPN through the stand-in openvpn.
    /// </summary>
    public class ConnectionTests : IDisposable
    {
        private BackendStandIn _backend;
        private UiHost _ui;

        public void Dispose()
        {
            // Blocks until the disconnect finishes, so it is over before the interface and the
            // backend are torn down.
            _ui.Resolve<IConnectionService>().TryDisconnect(FenlatecDisconnectCause.UserInitiated).Wait();
            _ui.Dispose();
            _backend.Dispose();
        }

        /// <param name="editData">Edits the backend stand-in's data.</param>
        private async Task SignIn(Action<string> editData = null)
        {
            // editData receives the path of the backend's data folder, as the servers.json edit
            // below shows.
            _backend = new BackendStandIn(editData);
            var service = new ServiceHost();
            service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            _ui = new UiHost(service);
            await _ui.Start();
            await _ui.SignIn(Protocol.OpenVPN256);
        }

        [Fact]
        public async Task A_connect_to_the_fastest_server_opens_a_tunnel_and_a_disconnect_closes_it_each_announced()
        {
            await SignIn();
            var connection = _ui.Resolve<IConnectionService>();
            var connectStarted = UiHost.Next<ConnectStartedMessage, object>();
            var connectEnded = UiHost.Next<ConnectEndedMessage, object>();
            var started = UiHost.Next<ConnectionStartedMessage, ConnectionStartedData>();

            Assert.True(await connection.TryConnect(FenlatecConnectCause.UserInitiated));

            await connectStarted;
            await connectEnded;
            // The fastest server may be either of two locations, so both are accepted.
            Assert.Contains((await started).Data.ConnectionInfo.Server.Location, new[] { "Amsterdam 1", "New York" });
            Assert.Equal(ConnectionStatus.Connected, connection.ConnectionState.Status);

            var disconnectStarted = UiHost.Next<DisconnectStartedMessage, object>();
            var disconnectEnded = UiHost.Next<DisconnectEndedMessage, object>();
            var ended = UiHost.Next<ConnectionEndedMessage, ConnectionEndedData>();
            Assert.True(await connection.TryDisconnect(FenlatecDisconnectCause.UserInitiated));
            await disconnectStarted;
            await disconnectEnded;
            Assert.Null((await ended).Data.ConnectionError);
            // Waits until the backend logs that alice's tunnel closed.
            _backend.WaitForLine("alice closed");
        }

        [Fact]
        public async Task Cancelling_a_connect_while_it_connects_ends_the_attempt()
        {
            // New York's OpenVPN address is one where a server takes the connection and never
            // answers, so the connect stays under way.
            await SignIn(data =>
            {
                var servers = JObject.Parse(File.ReadAllText(Path.Combine(data, "servers.json")));
                // locations[2] is the New York entry of the backend's servers.json, and its
                // OpenVPN-256 address is moved to 127.0.0.31.
                servers["locations"][2]["protocol_config"]["OpenVPN-256"]["ip"] = "127.0.0.31";
                File.WriteAllText(Path.Combine(data, "servers.json"), servers.ToString());
            });
            // Listens on that address at the backend's VPN port and accepts the TCP connection but
            // never replies.
            var silentServer = new TcpListener(IPAddress.Parse("127.0.0.31"), _backend.VpnPort);
            silentServer.Start();
            var connection = _ui.Resolve<IConnectionService>();
            var newYork = Assert.Single(_ui.Resolve<IServersService>().Servers, server => server.Location == "New York");
            var connectEnded = UiHost.Next<ConnectEndedMessage, object>();
            var ended = UiHost.Next<ConnectionEndedMessage, ConnectionEndedData>();

            // Not awaited, so the connect keeps running while the test waits for it to reach the
            // silent server.
            var connect = connection.TryConnect(FenlatecConnectCause.UserInitiated, CancellationToken.None, ServiceHost.Timeout, server: newYork);
            // The accepted client shows the connect is under way, and the using block disposes it
            // after the checks.
            using (await ServiceHost.Within(silentServer.AcceptTcpClientAsync(), "connection to the server"))
            {
                Assert.True(await connection.TryDisconnect(FenlatecDisconnectCause.CancelledByUser));

                // A disconnect during the attempt makes the pending connect finish with false.
                Assert.False(await connect);
                await connectEnded;
                await ended;
            }
            // Stopping the listener frees the address and port for later tests.
            silentServer.Stop();
        }

        [Fact]
        public async Task A_server_chosen_in_the_list_is_connected_to_and_becomes_the_selected_server()
        {
            await SignIn();
            var servers = _ui.Resolve<IServersService>();
            var amsterdam2 = Assert.Single(servers.Servers, server => server.Location == "Amsterdam 2");
            var connectStarted = UiHost.Next<ConnectToServerStartedMessage, VpnServerInfo>();
            var selected = UiHost.Next<SelectedServerChangedMessage, VpnServerInfo>(server => server.Location == "Amsterdam 2");

            // The connect is requested by message rather than through the connection service.
            ConnectToServerRequestMessage.SendWith(amsterdam2);

            Assert.Equal("Amsterdam 2", (await connectStarted).Data.Location);
            // The backend's VPN side logs that alice connected to nl2.vpn.example.
            _backend.WaitForLine("vpn nl2.vpn.example alice connected");
            await selected;
            Assert.Equal("Amsterdam 2", servers.CurrentServer.Location);
        }
    }
}
