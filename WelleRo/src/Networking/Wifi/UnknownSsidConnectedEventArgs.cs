using System;

namespace WelleRo.Networking.Wifi
{
    /// <summary>
    /// Names the unknown network that was joined.
    /// </summary>
    public class UnknownSsidConnectedEventArgs : EventArgs
    {
        public UnknownSsidConnectedEventArgs(string ssid)
        {
            Ssid = ssid;
        }

        public string Ssid { get; }
    }
}
