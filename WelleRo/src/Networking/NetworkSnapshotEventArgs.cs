using System;
using System.Collections.Generic;

namespace WelleRo.Networking {
    /// <summary>
    /// One measurement of the network state monitor: the throughput of each aggregate.
    /// </summary>
    public class NetworkSnapshotEventArgs : EventArgs {
        public NetworkSnapshotEventArgs(DateTime time, Dictionary<AggregationMethod, BandwidthSnapshot> snapshots) {
            this.Time = time;
            this.Snapshots = snapshots;
        }

        public DateTime Time { get; }
        public Dictionary<AggregationMethod, BandwidthSnapshot> Snapshots { get; }
    }
}
