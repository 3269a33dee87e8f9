using System;

namespace WelleRo.Networking {
    /// <summary>
    /// Creates a network state monitor for each caller that needs its own polling interval.
    /// </summary>
    public interface INetworkStateMonitorFactory {
        INetworkStateMonitor Create(TimeSpan pollingInterval, string identifier);
    }
}
