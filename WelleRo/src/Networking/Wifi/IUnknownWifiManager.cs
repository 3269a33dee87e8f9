using System;
using System.Collections.Generic;

namespace WelleRo.Networking.Wifi
{
    /// <summary>
    /// Watches the Wi-Fi network the machine joins and reports a network whose SSID is not among
    /// the known (trusted) ones.
    /// </summary>
    public interface IUnknownWifiManager
    {
        event EventHandler<UnknownSsidConnectedEventArgs> UnknownSsidConnected;

        /// <summary>
        /// Whether the connected network is polled at all.
        /// </summary>
        bool PollingEnabled { get; set; }

        /// <summary>
        /// Whether an unknown network raises UnknownSsidConnected.
        /// </summary>
        bool IsEnabled { get; set; }

        IList<string> KnownSsids { get; set; }

        bool ConnectedToUnknownSsid { get; }

        void InitWifi();
    }
}
