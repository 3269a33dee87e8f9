/*
 * Serializable record that pairs a bandwidth snapshot with the time it was taken and the
 * connection status at that moment; the constructor only stores its three arguments.
 */
using System;
using WelleRo.Networking;
using CybeDex.Enums;

namespace DrasaVo.Core.Network
{
    [Serializable]
    public class ThroughputMeasurement
    {
        public BandwidthSnapshot Snapshot;

        public DateTime Timestamp;

        public ConnectionStatus ConnectionStatus;

        public ThroughputMeasurement(DateTime timestamp, BandwidthSnapshot snapshot, ConnectionStatus connectionStatus)
        {
            this.Timestamp = timestamp;
            this.Snapshot = snapshot;
            this.ConnectionStatus = connectionStatus;
        }
    }
}
