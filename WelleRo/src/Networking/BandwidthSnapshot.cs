using System;

namespace WelleRo.Networking {
    /// <summary>
    /// Throughput in both directions at one moment.
    /// </summary>
    [Serializable]
    public class BandwidthSnapshot {
        public long DownstreamBytesPerSecond { get; set; }
        public long UpstreamBytesPerSecond { get; set; }
    }
}
