/*
 * Each call builds a new network state monitor with the given polling interval and identifier.
 */
using System;

namespace WelleRo.Networking {
    public class NetworkStateMonitorFactory : INetworkStateMonitorFactory {
        public INetworkStateMonitor Create(TimeSpan pollingInterval, string identifier) {
            return new NetworkStateMonitor(pollingInterval, identifier);
        }
    }
}
