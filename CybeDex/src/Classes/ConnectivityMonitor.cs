/*
 * Watches a network-state monitor taken from the service locator and raises LostConnectivity when
 * a topology change shows either that the network is unavailable or that every reported change to
 * this app's own tap interfaces went to Down with no previous status. Start subscribes to
 * TopologyChangeDetected and keeps the monitor in _networkMonitor, and IsRunning reports whether
 * that field is set. Stop and Dispose unsubscribe and clear the field, so a later Start resolves
 * the monitor afresh. The availability and logger services are resolved again on every access.
 */
using System.Collections.Generic;
using System.Linq;
using Catel.IoC;
using CybeDex.Interfaces;
using WelleRo.Networking;
using Log;
using System;
using System.Net.NetworkInformation;

namespace CybeDex.Classes
{
    public class ConnectivityMonitor : IConnectivityMonitor
    {
        /// <summary>
        /// The subscribed monitor instance; null means stopped.
        /// </summary>
        INetworkStateMonitor _networkMonitor = null;
        /// <summary>
        /// Each read asks the service locator again and yields null when the type is not
        /// registered.
        /// </summary>
        INetworkStateMonitor NetworkStateMonitor => this.GetServiceLocator().ResolveTypeAndReturnNullIfNotRegistered<INetworkStateMonitor>();
        IAvailability NetworkAvailability => this.GetServiceLocator().ResolveTypeAndReturnNullIfNotRegistered<IAvailability>();
        ILogger Logger => this.GetServiceLocator().ResolveTypeAndReturnNullIfNotRegistered<ILogger>();

        public event EventHandler LostConnectivity;

        public bool IsRunning => _networkMonitor != null;

        public void Start()
        {
            // Returning early keeps a second Start from attaching the handler twice.
            if (IsRunning)
            {
                return;
            }

            // Keeping this instance lets Stop unsubscribe from the same object that was subscribed
            // to.
            _networkMonitor = NetworkStateMonitor;

            if(_networkMonitor == null)
            {
                Logger.Log(AlertLevels.Warning, "Cannot start ConnectivityMonitor with null NetworkStateMonitor");
                return;
            }

            // This only warns; the subscription still goes ahead.
            if(!_networkMonitor.IsRunning)
            {
                Logger.Log(AlertLevels.Warning, "The registered INetworkStateMonitor is not running when starting connectivity monitoring");
            }

            Logger?.Log(AlertLevels.Verbose, "Starting ConnectivityMonitor");

            if(_networkMonitor != null)
            {
                _networkMonitor.TopologyChangeDetected += NetworkStateMonitor_TopologyChangeDetected;
            }
        }

        public void Stop()
        {
            if (!IsRunning || _networkMonitor == null)
            {
                return;
            }

            Logger?.Log(AlertLevels.Verbose, "Stopping ConnectivityMonitor");

            _networkMonitor.TopologyChangeDetected -= NetworkStateMonitor_TopologyChangeDetected;
            _networkMonitor = null;
        }

        private void NetworkStateMonitor_TopologyChangeDetected(object sender, List<TopologyChangeDetails> changes)
        {
            // A missing availability service counts as no network, so it also raises
            // LostConnectivity.
            bool IsNetworkAvailable = NetworkAvailability?.GetIsNetworkAvailable() ?? false;

            if (!IsNetworkAvailable || (changes != null && DidVpnInterfaceGoDownAfterSuspend(changes) == true))
            {
                // If the network is available, the VPN-interface check must be what triggered.
                string message = IsNetworkAvailable ? "Topology change indicated VPN interface(s) went Dormant and then Down" : "Network no longer available.";
                Logger?.Log(AlertLevels.Error, "ConnectivityMonitor: " + message);
                LostConnectivity?.Invoke(this, null);
            }
        }

        private bool? DidVpnInterfaceGoDownAfterSuspend(IList<TopologyChangeDetails> changes)
        {
            // Interfaces the availability service marks as our tap device; null when either lookup
            // yields null, and then no change matches.
            List<NetworkInterface> ourDevices = NetworkAvailability?.GetAllNetworkInterfacesOrNull()?.Where(iface => NetworkAvailability?.NetworkInterfaceIsOurTapDevice(iface) ?? false).ToList();

            // Changes match our devices by exact, case-sensitive interface name; null entries are
            // skipped.
            List<TopologyChangeDetails> ourDevicesDown = changes?.Where(change =>
                change is not null
                && ourDevices?.Any(device => string.Equals(device.Name, change.InterfaceName)) == true).ToList();

            // Example: two changes for our tap device, both with PreviousStatus null and NewStatus
            // Down, give true; if one had a previous status, or no change matched, the result is
            // false.
            return ourDevicesDown.Count > 0 && ourDevicesDown.All(change => (change.PreviousStatus == null && change.NewStatus == OperationalStatus.Down));
        }

        public void Dispose()
        {
            if(_networkMonitor != null)
            {
                _networkMonitor.TopologyChangeDetected -= NetworkStateMonitor_TopologyChangeDetected;
                _networkMonitor = null;
            }
        }
    }
}
