using System.Net.NetworkInformation;
using System;

namespace DrasaVo.Core.Network
{
    /// <summary>
    /// Reports IPv4 byte counters of one adapter; the adapter list is taken once at construction,
    /// so adapters added later are never seen.
    /// </summary>
    public class NetworkReceivedSentBytes
    {
        private NetworkInterface[] _networkAdapters;
        public NetworkReceivedSentBytes()
        {
            _networkAdapters = NetworkInterface.GetAllNetworkInterfaces();
        }

        private long StartReceivedBytes;
        
        private long StartSentBytes;
        
        /// <summary>
        /// This function is used to get the bytes a computer has sent and received.
        /// </summary>
        /// <returns>A Tuple of two long values with ReceivedBytes and SentBytes</returns>
        public Tuple<long, long> ReceivedSentBytes()
        {
            // With no adapters, returns the last values read, which are zero before any successful
            // read.
            if(_networkAdapters == null || _networkAdapters.Length == 0) {
                return Tuple.Create(StartReceivedBytes, StartSentBytes);
            }

            // Every up, non-loopback adapter overwrites the totals, so the result is the last
            // matching adapter's counters, not a sum across adapters.
            foreach(var networkAdapter in _networkAdapters){
                if (networkAdapter.OperationalStatus == OperationalStatus.Up
                    && networkAdapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    ){
                    this.StartReceivedBytes = networkAdapter.GetIPv4Statistics().BytesReceived;
                    this.StartSentBytes = networkAdapter.GetIPv4Statistics().BytesSent;
                }
            }

            return Tuple.Create(this.StartReceivedBytes, this.StartSentBytes);
        }
    }
}
