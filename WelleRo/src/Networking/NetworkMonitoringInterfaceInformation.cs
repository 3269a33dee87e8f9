/*
 * Holds the monitoring figures of one adapter or one aggregate: its type, last status and
 * addresses, the byte deltas and duration of the last snapshot, running totals and peaks. The
 * per-second rates are worked out from the deltas and duration each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace WelleRo.Networking {
    /// <summary>
    /// What the network state monitor knows of one adapter, or of one group of adapters.
    /// </summary>
    public class NetworkMonitoringInterfaceInformation {
        public InterfaceType Type { get; set; }
        public OperationalStatus? StateAtLastSnapshot { get; set; }
        /// <summary>
        /// Starts as an empty list, so changes can be added without a null check;
        /// LastSeenSetOfIpAddresses has no default and starts null.
        /// </summary>
        public List<TopologyChangeDetails> TopologyChanges { get; set; } = new List<TopologyChangeDetails>();
        public List<IPAddress> LastSeenSetOfIpAddresses { get; set; }

        public TimeSpan LastSnapshotDuration { get; set; }
        public long BytesSentDeltaAtLastSnapshot { get; set; }
        public long BytesRecievedDeltaAtLastSnapshot { get; set; }
        public long TotalBytesSent { get; set; }
        public long TotalBytesRecieved { get; set; }
        public long MaxBytesSentPerSecond { get; set; }
        public long MaxBytesRecievedPerSecond { get; set; }
        public DateTime LastTimeTotalBytesSentChanged { get; set; }
        public DateTime LastTimeTotalBytesRecievedChanged { get; set; }

        public long BytesSentPerSecondAtLastSnapshot => PerSecond(this.BytesSentDeltaAtLastSnapshot);
        public long BytesRecievedPerSecondAtLastSnapshot => PerSecond(this.BytesRecievedDeltaAtLastSnapshot);

        private long PerSecond(long delta) {
            // Divides the delta by the snapshot's length in seconds and truncates: 5000 bytes over
            // 2 seconds gives 2500. A zero or negative duration, as on a new instance, gives 0
            // instead of dividing by zero.
            return this.LastSnapshotDuration.TotalSeconds > 0 ? (long)(delta / this.LastSnapshotDuration.TotalSeconds) : 0;
        }
    }
}
