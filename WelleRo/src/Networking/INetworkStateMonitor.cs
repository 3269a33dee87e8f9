using System;
using System.Collections.Generic;

namespace WelleRo.Networking {
    /// <summary>
    /// Watches the machine's adapters: their throughput, state and address changes.
    /// </summary>
    public interface INetworkStateMonitor : IDisposable {
        bool IsRunning { get; }

        event EventHandler<List<TopologyChangeDetails>> TopologyChangeDetected;

        event EventHandler<NetworkSnapshotEventArgs> MeasurementCollected;

        Dictionary<AggregationMethod, NetworkMonitoringInterfaceInformation> InterfaceInformationAggregates { get; }

        void Start();

        void Stop();

        void TriggerSnapshot();
    }
}
