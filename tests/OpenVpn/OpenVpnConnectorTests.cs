/*
 * Runs the OpenVPN connector against a local TCP listener that reads a user line and a password
 * line and answers one verdict line. Every state change and connection error the connectors raise
 * goes into one queue, which the tests wait on through WaitFor. The constructor registers the
 * services the connectors take from the default service locator. Dispose disconnects and disposes
 * each connector made through Connector() before stopping the listener. Other tests cover
 * attaching to a tunnel that is already running, the MTU test, and the factory's mapping from
 * protocol to connector type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using CybeDex;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.RouteManagement;
using CybeDex.Structs;
using Log;
using Newtonsoft.Json;
using WelleRo.Networking;
using Xunit;

namespace Tests.OpenVpn
{
    /// <summary>
    /// The OpenVPN connector as the service runs it, on the stand-in openvpn (OpenVPN/ beside the
    /// tests, management port from App.config), with a local listener playing the VPN server: it
    /// reads the user and password lines and answers one verdict line.
    /// </summary>
    public class OpenVpnConnectorTests : IDisposable
    {
        /// <summary>
        /// Bounds each WaitFor and the wait for the MTU result.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back once the listener has
        /// started.
        /// </summary>
        private readonly TcpListener _vpnServer = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Holds every connector the tests create, so Dispose can disconnect it even when a test
        /// fails midway.
        /// </summary>
        private readonly List<IVpnConnector> _connectors = new List<IVpnConnector>();
        /// <summary>
        /// Shared by all connectors in a test. WaitFor takes items in arrival order and drops those
        /// that don't match.
        /// </summary>
        private readonly BlockingCollection<object> _reports = new BlockingCollection<object>();

        public OpenVpnConnectorTests()
        {
            var locator = ServiceLocator.Default;
            // ILogger is registered only if nothing holds it yet, while the other services are
            // registered again for each test instance.
            if (!locator.IsTypeRegistered<ILogger>())
                locator.RegisterInstance<ILogger>(ConsoleLogger.Instance);
            locator.RegisterInstance<IVpnAppConfigEntries>(new VpnAppConfigEntries());
            locator.RegisterInstance<IConnectivityMonitor>(new ConnectivityMonitor());
            locator.RegisterInstance<IAvailability>(new Availability());
            locator.RegisterInstance<IOpenVPNInterfaceManagerFactory>(new OpenVPNInterfaceManagerFactory());
            locator.RegisterInstance<IRouteHelper>(new RouteHelper());
            // Started here so the port exists before any server description is built from it.
            _vpnServer.Start();
        }

        public void Dispose()
        {
            foreach (var connector in _connectors)
            {
                connector.Disconnect(false);
                connector.Dispose();
            }

            _vpnServer.Stop();
        }

        [Fact]
        public void A_connect_reaches_Connected_on_the_server_and_port()
        {
            var server = Server(Port);
            var answered = Answer("OK");
            var connector = Connector();

            // The password holds a space and quotes, which the listener must read back unchanged.
            Assert.Equal(0, connector.Connect(server, Config(), new NetworkCredential("user1", "pass \"1\"")));

            // Blocks until the listener task has read both lines, which must equal the credentials
            // exactly.
            Assert.Equal(new[] { "user1", "pass \"1\"" }, answered.GetAwaiter().GetResult());
            Assert.Equal(ConnectionStatus.Connected, WaitFor<ConnectionState>(state => state.Status == ConnectionStatus.Connected).Status);
            Assert.Same(server, connector.Server);
            Assert.Equal(Port, connector.Port);
            Assert.True(connector.CheckForActiveConnection());
        }

        [Fact]
        public void A_disconnect_ends_openvpn_and_reports_Disconnected()
        {
            var connector = ConnectedConnector();

            connector.Disconnect(true);

            WaitFor<ConnectionState>(state => state.Status == ConnectionStatus.Disconnected);
            Assert.False(connector.CheckForActiveConnection());
            Assert.Equal(ConnectionTerminationAnalyticsReasons.UserInitiated, connector.TerminationReason);
        }

        [Theory]
        [InlineData("AUTH_FAILED", OpenVpnErrorCode.AuthenticationFailure, ConnectionErrorType.AuthenticationFailure)]
        [InlineData(null, OpenVpnErrorCode.InternetUnreachable, ConnectionErrorType.ServerUnreachable)]
        public void A_refused_password_or_an_unreachable_remote_ends_in_its_error(string verdict, OpenVpnErrorCode code, ConnectionErrorType type)
        {
            // Without a verdict nothing listens on the server's port.
            var port = Port;
            // With the listener stopped, nothing accepts on the port. Otherwise one listener task
            // answers with the given verdict.
            if (verdict == null)
                _vpnServer.Stop();
            else
                Answer(verdict);
            var connector = Connector();

            // Connect still returns 0 here; the failure shows up only as reports in the queue.
            Assert.Equal(0, connector.Connect(Server(port), Config(), new NetworkCredential("user1", "wrong")));

            // Takes the first ConnectionError in the queue, whatever it holds, then waits for a
            // Disconnected state after it.
            var error = WaitFor<ConnectionError>(_ => true);
            Assert.Equal((int)code, error.Code);
            Assert.Equal(type, error.ErrorType);
            WaitFor<ConnectionState>(state => state.Status == ConnectionStatus.Disconnected);
            Assert.False(connector.CheckForActiveConnection());
        }

        [Fact]
        public void RestoreIfConnectionExists_attaches_to_a_running_openvpn()
        {
            var server = Server(Port);
            // With no tunnel running yet, there is nothing to attach to.
            Assert.False(Connector().RestoreIfConnectionExists(server));

            // The service stops while connected: its connector lets go, openvpn keeps running.
            var first = ConnectedConnector();
            first.Dispose();
            var restored = Connector();

            // The new connector attaches to the running tunnel and reports Connected through the
            // shared queue.
            Assert.True(restored.RestoreIfConnectionExists(server));

            WaitFor<ConnectionState>(state => state.Status == ConnectionStatus.Connected);
            Assert.True(restored.CheckForActiveConnection());
            restored.Disconnect(true);
            WaitFor<ConnectionState>(state => state.Status == ConnectionStatus.Disconnected);
        }

        [Fact]
        public void The_MTU_test_reports_the_MTU_openvpn_measured()
        {
            Answer("OK");
            var config = Config();
            // The allowed range is the listener's port alone, so the MTU test has one port to try.
            config.PortsAndTransportProtocolConfig.AllowedPorts.Ranges.Add(new PortRange { MinPort = Port, MaxPort = Port });
            var connector = Connector();
            var measured = new TaskCompletionSource<int>();
            connector.GetOptimizedMtuCompletedEvent += (sender, args) => measured.TrySetResult(args.OptimizedMtu);

            connector.RunOptimizeMtuTest(Server(Port), config, new NetworkCredential("user1", "pass1"));

            // Wait returns false on timeout, which fails the assertion before Result could block.
            Assert.True(measured.Task.Wait(Timeout));
            Assert.Equal(1500, measured.Task.Result);
        }

        [Theory]
        [InlineData(Protocol.OpenVPN256, typeof(OpenVPNConnector))]
        [InlineData(Protocol.Chameleon, typeof(OpenVPNConnector))]
        [InlineData(Protocol.Chameleon2, typeof(OpenVPNConnector))]
        [InlineData(Protocol.Chameleon3, typeof(OpenVPNConnector))]
        [InlineData(Protocol.IKEv2, typeof(RasVPNConnector))]
        [InlineData(Protocol.WireGuard, typeof(WireGuardVPNConnector))]
        [InlineData(Protocol.Unset, null)]
        public void The_factory_gives_each_protocol_its_connector(Protocol protocol, Type expected)
        {
            var factory = new VpnConnectorFactory();
            // A null expected type marks a protocol the factory must reject with
            // NotSupportedException.
            if (expected == null)
            {
                Assert.Throws<NotSupportedException>(() => factory.GetVPNConnector(protocol));
                return;
            }

            // The connector is disposed after the type and protocol checks.
            using (var connector = factory.GetVPNConnector(protocol))
            {
                Assert.IsType(expected, connector);
                Assert.Equal(protocol, connector.Protocol);
            }
        }

        /// <summary>
        /// Read from the listener's bound endpoint, which holds the real port only after Start in
        /// the constructor.
        /// </summary>
        private int Port => ((IPEndPoint)_vpnServer.LocalEndpoint).Port;

        private IVpnConnector Connector()
        {
            // Every connector made here is OpenVPN256, and both its StateChanging and
            // ConnectionError events feed _reports.
            var connector = new VpnConnectorFactory().GetVPNConnector(Protocol.OpenVPN256);
            connector.StateChanging += (sender, args) => _reports.Add(args.NewState);
            connector.ConnectionError += (sender, args) => _reports.Add(args.ConnectionError);
            _connectors.Add(connector);
            return connector;
        }

        private IVpnConnector ConnectedConnector()
        {
            // The accept is queued before Connect, so openvpn's connection is answered with OK.
            Answer("OK");
            var connector = Connector();
            connector.Connect(Server(Port), Config(), new NetworkCredential("user1", "pass1"));
            WaitFor<ConnectionState>(state => state.Status == ConnectionStatus.Connected);
            return connector;
        }

        private static IVpnServer Server(int port)
        {
            var json = @"{ ""locations"": [ { ""hostname"": ""vpn1.example.net"", ""name"": ""Local"", ""ip"": ""127.0.0.1"",
                ""protocols"": [ ""OpenVPN-256"" ], ""protocol_config"": { ""OpenVPN-256"": { ""ports"": { ""tcp"": [ [ PORT, PORT ] ] } } } } ] }";
            // Single throws unless the JSON yields exactly one location.
            return JsonConvert.DeserializeObject<VpnInformationSpec>(json.Replace("PORT", port.ToString())).VpnInformationServerLocations.Single();
        }

        private static VpnConnectionConfig Config()
        {
            // TCP transport, matching the listener and the server's tcp port range.
            return new VpnConnectionConfig { PortsAndTransportProtocolConfig = new OpenVPNConfig { TransportProtocol = Transport.TCP } };
        }

        /// <summary>
        /// The VPN server: takes one connection, reads the user and password lines, answers the
        /// verdict and holds the connection until the tunnel ends.
        /// </summary>
        private Task<string[]> Answer(string verdict)
        {
            return Task.Run(async () =>
            {
                // Accepts exactly one connection per call, so each expected connect needs its own
                // call to Answer.
                var client = await _vpnServer.AcceptTcpClientAsync();
                var reader = new StreamReader(client.GetStream());
                var lines = new[] { await reader.ReadLineAsync(), await reader.ReadLineAsync() };
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                await writer.WriteLineAsync(verdict);
                // Waits in the background for one more line, or the stream's end, before closing
                // the client, so the tunnel's connection stays open meanwhile.
                _ = reader.ReadLineAsync().ContinueWith(_ => client.Close());
                return lines;
            });
        }

        private T WaitFor<T>(Func<T, bool> match)
        {
            var deadline = DateTime.UtcNow + Timeout;
            // Each pass waits only for the time left before the shared deadline, so skipped
            // reports together stay within Timeout.
            while (_reports.TryTake(out var report, deadline - DateTime.UtcNow))
            {
                if (report is T found && match(found))
                    return found;
            }

            throw new TimeoutException($"No {typeof(T).Name} came");
        }
    }
}
