/*
 * Starts a service with bin first on its PATH and WIFI_STANDIN_STATE naming a file that lists two
 * profiles, then tests it through the interface. The Wi-Fi service must report those networks and
 * send a change message each time a network is trusted or untrusted. The system alert must equal
 * the backend's, and a refresh must announce it again.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CybeDex.Structs;
using DrasaVo.Core.Services;
using DrasaVo.Messages;
using Tests.QuaveVia;
using CybeDex.Enums;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The interface's Wi-Fi and system alert services on the started service: its networks are
    /// the stand-in netsh's (bin/ on the service's PATH, its state file WIFI_STANDIN_STATE), its
    /// alert the backend stand-in's.
    /// </summary>
    public class WifiAndAlertTests : IDisposable
    {
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly UiHost _ui;

        public WifiAndAlertTests()
        {
            var service = new ServiceHost();
            // Each line names one profile; the Wi-Fi service is expected to list Home and Office
            // from it, in this order.
            var networks = Path.Combine(service.Folder, "wifi.txt");
            File.WriteAllLines(networks, new[] { "profile Home", "profile Office" });
            // The bin folder sits four levels above the test binaries; prepending it to PATH makes
            // its netsh the one the service finds.
            var bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin"));
            service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            service.Environment["WIFI_STANDIN_STATE"] = networks;
            service.Environment["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
            _ui = new UiHost(service);
        }

        public void Dispose()
        {
            _ui.Dispose();
            _backend.Dispose();
        }

        [Fact]
        public async Task The_networks_are_the_services_and_a_trusted_network_is_added_and_removed()
        {
            await _ui.Start("--test");
            var wifi = _ui.Resolve<IPublicWiFiProtectionService>();
            Assert.Equal(new[] { "Home", "Office" }, wifi.AvailableNetworks);
            Assert.Empty(wifi.TrustedNetworks);

            // The waiter is made before the add, and its filter needs exactly one trusted network,
            // so a message arriving before the list changes does not end the wait.
            var added = UiHost.Next<TrustedNetworksChangedMessage, object>(_ => wifi.TrustedNetworks.Count == 1);
            Assert.True(await wifi.TryAddTrustedNetwork("Home"));
            await added;
            Assert.Equal(new[] { "Home" }, wifi.TrustedNetworks);

            var removed = UiHost.Next<TrustedNetworksChangedMessage, object>(_ => wifi.TrustedNetworks.Count == 0);
            Assert.True(await wifi.TryRemoveTrustedNetwork("Home"));
            await removed;
        }

        [Fact]
        public async Task The_system_alert_is_the_backends_and_a_refresh_announces_it()
        {
            await _ui.Start("--test");
            var alerts = _ui.Resolve<ISystemAlertService>();
            var expected = new SystemAlertInfo(1, "The New York servers are slow while they are being upgraded.", "", HealthStatus.Degraded, false);
            Assert.Equal(expected, alerts.SystemAlert);
            // Set up before the refresh so its announcement cannot be missed; the refresh is
            // expected to send the same alert again.
            var changed = UiHost.Next<SystemAlertChangedMessage, SystemAlertInfo>();

            Assert.True(await alerts.TryRefreshSystemState());

            Assert.Equal(expected, (await changed).Data);
        }
    }
}
