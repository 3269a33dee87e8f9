using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// Gives a new connector for a protocol; VPN_TEST selects the test setup where one exists.
    /// </summary>
    public interface IVpnConnectorFactory
    {
        IVpnConnector GetVPNConnector(Protocol protocol, bool VPN_TEST = false);
    }
}
