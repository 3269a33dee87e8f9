using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CybeDex;
using CybeDex.Structs;
using DrasaVo.Core.Services;
using DrasaVo.Messages;
using Tests.QuaveVia;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The interface's servers service on the started service and the backend stand-in (servers
    /// "Amsterdam 1", "Amsterdam 2" and "New York").
    /// </summary>
    public class ServersTests : IDisposable
    {
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly UiHost _ui;

        public ServersTests()
        {
            var service = new ServiceHost();
            service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            _ui = new UiHost(service);
        }

        public void Dispose()
        {
            _ui.Dispose();
            _backend.Dispose();
        }

        private async Task<IServersService> SignIn()
        {
            await _ui.Start();
            await _ui.SignIn();
            return _ui.Resolve<IServersService>();
        }

        [Fact]
        public async Task The_list_is_the_accounts_servers_and_a_forced_refresh_asks_the_backend_again()
        {
            var servers = await SignIn();
            Assert.Equal(new[] { "Amsterdam 1", "Amsterdam 2", "New York" }, servers.Servers.Select(server => server.Location));
            var updated = UiHost.Next<ServerListUpdatedMessage, IReadOnlyList<VpnServerInfo>>();

            Assert.True(await servers.TryRefreshServers(ServiceHost.Timeout, CancellationToken.None, forceUpdate: true));

            Assert.Equal(3, (await updated).Data.Count);
            _backend.WaitForLine("GET /vpn/locations 200");
        }

        [Fact]
        public async Task A_ping_reaches_only_the_row_of_its_server()
        {
            var servers = await SignIn();
            // The Fqdn is the message tag, so the Next below sees only pings sent for the New York
            // row.
            var newYork = servers.Servers.Single(server => server.Location == "New York").Fqdn;
            // A row of a server that is not in the list, and a handler registered without a server.
            const string otherServer = "other.vpn.example";
            var strayPings = new List<PingEventArgs>();
            Action<ServerPingedMessage> stray = message => { lock (strayPings) strayPings.Add(message.Data); };
            ServerPingedMessage.Register(this, stray, otherServer);
            ServerPingedMessage.Register(this, stray);
            try
            {
                // The filter skips failed pings, so this wait ends only on a successful one.
                var newYorkPinged = UiHost.Next<ServerPingedMessage, PingEventArgs>(ping => ping.Success, newYork);

                Assert.True(await servers.TryPingCurrentServers());

                await newYorkPinged;
                Assert.True(servers.CachedAveragePings.ContainsKey(newYork));
                lock (strayPings)
                    Assert.Empty(strayPings);
            }
            finally
            {
                // Unregistered in finally with the same tags, so these handlers do not outlive the
                // test when an assertion fails.
                ServerPingedMessage.Unregister(this, stray, otherServer);
                ServerPingedMessage.Unregister(this, stray);
            }
        }
    }
}
