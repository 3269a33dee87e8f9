/*
 * Returns a new TestModeVpnConnector for the requested protocol on every call, whatever the
 * VPN_TEST flag holds.
 */
using CybeDex.Enums;
using CybeDex.Interfaces;

namespace QuaveVia.TestMode
{
    class TestModeVpnConnectorFactory : IVpnConnectorFactory
    {
        public IVpnConnector GetVPNConnector(Protocol protocol, bool VPN_TEST = false)
        {
            return new TestModeVpnConnector(protocol);
        }
    }
}
