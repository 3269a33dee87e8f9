/*
 * Declares managed wrappers over IP Helper calls. They read the IPv4 forwarding table, the
 * adapters and an interface row, and create, set or delete one forwarding row, returning an int
 * status.
 */
using System.Collections.Generic;

namespace CybeDex.RouteManagement
{
    public interface INativeIpHelperRouteMethods
    {
        MIB_IPFORWARDTABLE ManagedGetIpForwardTable(bool bOrder);
        IEnumerable<IP_ADAPTER_INFO> ManagedGetAdaptersInfo();
        MIB_IPINTERFACE_ROW ManagedGetIpInterfaceEntry(MIB_IPINTERFACE_ROW row);

        int ManagedCreateIpForwardEntry(MIB_IPFORWARDROW pRoute);
        int ManagedSetIpForwardEntry(MIB_IPFORWARDROW pRoute);
        int ManagedDeleteIpForwardEntry(MIB_IPFORWARDROW pRoute);
    }
}
