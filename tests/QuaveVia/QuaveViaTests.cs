/*
 * Tests parts of the service inside the test process: the fastest-server choice by hubs that
 * answer, the limit on automatic reconnects, the order in which the troubleshooter tries other
 * protocols, and a full connect and disconnect through the connection manager. The last test sets
 * up its dependencies in the shared ServiceLocator.Default, with FakeBackend as the backend and
 * the test-mode connector factory for the tunnel. Registrations there outlive a test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using CybeDex;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CybeDex.Structs;
using Log;
using QuaveVia;
using QuaveVia.Classes;
using QuaveVia.Interfaces;
using QuaveVia.Properties;
using QuaveVia.TestMode;
using QuaveVia.Troubleshooting;
using WelleRo.Networking;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using WelleRo.Utilities.Diagnostics;
using Xunit;
using IServiceSettings = QuaveVia.Properties.IServiceSettings;

namespace Tests.QuaveVia
{
    public class QuaveViaTests
    {
        public QuaveViaTests()
        {
            // A new instance is made for each test, and registering only when none exists keeps a
            // single logger in the shared locator.
            ServiceLocator.Default.RegisterInstanceIfTypeNotRegistered<ILogger>(ConsoleLogger.Instance);
        }

        /// <summary>
        /// The FQDN is the name with a domain appended, so its first label is the name, which
        /// FakeBackend reports as the site; the tests read the name back as Location and pair a hub
        /// with servers through a shared basename.
        /// </summary>
        private static VPNServer Server(string name, string basename, string ip, int rank)
        {
            return new VPNServer(name + ".example.net", basename, ip, name, rank, "US", "Any", null,
                new List<Protocol> { Protocol.OpenVPN256 }, HealthStatus.Healthy, null);
        }

        [Fact]
        public void FastestServerCalculator_takes_the_best_ranked_server_of_the_first_hub_to_answer()
        {
            // The limited broadcast address gives no reply (nothing is sent without SO_BROADCAST).
            var hubs = new List<IVpnServer> { Server("hub-b", "b", "255.255.255.255", 0), Server("hub-a", "a", "127.0.0.1", 0) };
            // Only hub a answers, so only servers with basename a count. b1 has the lowest rank
            // yet is passed over, and between a1 (rank 3) and a2 (rank 1) the lower rank, a2,
            // wins.
            var servers = new List<IVpnServer> { Server("a1", "a", "10.0.0.1", 3), Server("a2", "a", "10.0.0.2", 1), Server("b1", "b", "10.0.0.3", 0) };

            var fastest = new FastestServerCalculator().GetFastestServer(hubs, servers, 1, Protocol.OpenVPN256);

            Assert.Equal("a2", fastest.Location);
        }

        [Fact]
        public void AutoReconnectManager_backs_off_and_gives_up_after_five_automatic_reconnects_in_a_row()
        {
            var manager = new AutoReconnectManager();
            var watch = Stopwatch.StartNew();
            var firstAllowed = false;
            // The first automatic reconnect is allowed but held back for at least a second. It
            // runs on its own thread so that a second request can come in while it waits, after
            // the 300 ms sleep.
            var first = new Thread(() => firstAllowed = manager.ProcessConnectAllowed(FenlatecConnectCause.AutoReconnect, FenlatecConnectCause.AutoReconnect));
            first.Start();
            Thread.Sleep(300);

            // A request that arrives while another is still waiting is refused.
            Assert.False(manager.ProcessConnectAllowed(FenlatecConnectCause.AutoReconnect, FenlatecConnectCause.AutoReconnect));
            first.Join();
            Assert.True(firstAllowed);
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1));

            // The first allowed reconnect and these four make five automatic reconnects in a row.
            // The next automatic one is refused, while a user-initiated connect is still allowed.
            for (var i = 0; i < 4; i++)
                Assert.True(manager.ProcessConnectAllowed(FenlatecConnectCause.WifiAutoReconnect, null));
            Assert.False(manager.ProcessConnectAllowed(FenlatecConnectCause.AutoReconnect, FenlatecConnectCause.WifiAutoReconnect));
            Assert.True(manager.ProcessConnectAllowed(FenlatecConnectCause.UserInitiated, FenlatecConnectCause.WifiAutoReconnect));
        }

        [Fact]
        public async Task Troubleshooter_tries_the_other_protocols_in_the_preferred_order_until_one_connects()
        {
            var tried = new List<Protocol>();
            Tuple<Status, IList<Tuple<Protocol, Status>>> lastStatus = null;
            var accountProtocols = new List<Protocol> { Protocol.IKEv2, Protocol.WireGuard, Protocol.Chameleon, Protocol.OpenVPN256, Protocol.Chameleon3 };

            // The connect delegate records each protocol it is asked for and succeeds only for
            // IKEv2; the status callback keeps the latest report.
            var found = await new FenlatecTroubleshooter().TroubleshootConnection(Protocol.OpenVPN256, accountProtocols,
                protocol => { tried.Add(protocol); return Task.FromResult(protocol == Protocol.IKEv2); },
                (sender, status) => lastStatus = status);

            Assert.Equal(Protocol.IKEv2, found);
            // OpenVPN256, the protocol that failed, is not tried again, and the search stops at
            // the first success, so WireGuard is never tried.
            Assert.Equal(new[] { Protocol.Chameleon3, Protocol.Chameleon, Protocol.IKEv2 }, tried.ToArray());
            Assert.Equal(Status.Succeeded, lastStatus.Item1);
            // There is one result for each account protocol other than OpenVPN256, in the order
            // tried; the last is still Initial because it was never tried.
            Assert.Equal(new[] { Status.Failed, Status.Failed, Status.Succeeded, Status.Initial }, lastStatus.Item2.Select(result => result.Item2).ToArray());
        }
    
        [Fact]
        public async Task FenlatecConnectionManager_connects_and_disconnects_a_test_mode_tunnel_and_reports_each_state()
        {
            // A fresh temporary folder for each run, so settings, log and state files from another
            // run are not read.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var backend = new FakeBackend { Server = Server("nyc1", "nyc", "10.0.0.1", 1), Protocol = Protocol.IKEv2 };
            var locator = ServiceLocator.Default;
            locator.RegisterInstance<IVpnAppConfigEntries>(new VpnAppConfigEntries());
            locator.RegisterInstanceIfTypeNotRegistered<IAvailability>(new Availability());
            locator.RegisterInstanceIfTypeNotRegistered<IFileUtilities>(new FileUtilities());
            // With FastestServerSelected false, the connect is expected to use the backend's
            // selected Server, which the Location check confirms.
            locator.RegisterInstance<IServiceSettings>(new ServiceSettings(Path.Combine(folder, "settings.json")) { FastestServerSelected = false });
            locator.RegisterInstance<IServicePropertiesManager>(new ServicePropertiesManager());
            locator.RegisterInstance<IConnectionLog>(new ConnectionLog(Path.Combine(folder, "connection.log")));
            locator.RegisterInstance<IPersistentConnectionState>(new PersistentConnectionState(Path.Combine(folder, "state.json")));
            locator.RegisterInstance<IConnectionFactory>(new ConnectionFactory());
            locator.RegisterInstance<IVpnConnectorFactory>(new TestModeVpnConnectorFactory());
            locator.RegisterInstance<IVelneLorAnalytics>(new TestModeAnalytics());
            locator.RegisterInstance<IConnectionSelfMonitor>(new ConnectionSelfMonitor());
            locator.RegisterInstance<IPowerStatusMonitor>(new PowerStatusMonitor());
            locator.RegisterInstance<INetworkStateMonitorFactory>(new NetworkStateMonitorFactory());
            // One FakeBackend is registered under all four interfaces, so its connection/self
            // answer, which resolves IVelneLorManager, reads the same Server the connection uses.
            locator.RegisterInstance<IAuthManager>(backend);
            locator.RegisterInstance<IServiceApiCaller>(backend);
            locator.RegisterInstance<IKillSwitchManager>(backend);
            locator.RegisterInstance<IVelneLorManager>(backend);

            using (var manager = new FenlatecConnectionManager())
            {
                locator.RegisterInstance<IFenlatecConnectionManager>(manager);
                var states = new List<ConnectionStatus>();
                // Handlers may run on other threads, hence the lock. Only changes of status are
                // kept. The Count check records the first status even when it equals the enum's
                // default, which LastOrDefault returns for an empty list.
                manager.ConnectionStateChanged += e => { lock (states) if (states.LastOrDefault() != e.NewStates.Status || states.Count == 0) states.Add(e.NewStates.Status); };

                Assert.True(await manager.Connect(FenlatecConnectCause.MainScreenConnectButton));
                Assert.True(manager.IsConnected);
                Assert.Equal("nyc1", manager.CurrentConnection.Server.Location);
                Assert.True(await manager.Disconnect(FenlatecDisconnectCause.MainScreenDisconnectButton));

                Assert.Equal(ConnectionState.Disconnected, manager.CurrentState);
                Assert.Equal(new[] { ConnectionStatus.Connecting, ConnectionStatus.Connected, ConnectionStatus.Disconnecting, ConnectionStatus.Disconnected }, states.ToArray());
            }
        }
    }
}
