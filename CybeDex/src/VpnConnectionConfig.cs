namespace CybeDex
{
    /// <summary>
    /// What a connector needs besides the server: the port and transport choice and the account's
    /// realm.
    /// </summary>
    public class VpnConnectionConfig
    {
        public OpenVPNConfig PortsAndTransportProtocolConfig { get; set; }
        public string Realm { get; set; }
    }
}
