using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace WelleRo.Networking {
    /// <summary>
    /// Details about a change in network topology that can be sent from the NetworkStateMonitor
    /// Null vs. value for NewStatus and PreviousStatus describe whether the network
    /// is connecting (null -> ...) or disconnecting (... -> null).
    /// Non null -> non null means it is changing from connected to connected, which
    /// is unlikely but possible.
    /// </summary>
    public class TopologyChangeDetails {

        /// <summary>
        /// When this change was detected
        /// </summary>
        public DateTime Time { get; set; }
        /// <summary>
        /// Also set when an adapter disappears, along with a null NewStatus.
        /// </summary>
        public bool IPAddressesChanged { get; set; }
        public OperationalStatus?  PreviousStatus { get; set; }
        public OperationalStatus?  NewStatus { get; set; }
        /// <summary>
        /// Left unset on disconnect entries, so the adapter has to be identified from the
        /// per-adapter history.
        /// </summary>
        public String InterfaceName { get; set; }

    }
}
