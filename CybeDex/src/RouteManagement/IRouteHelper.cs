/*
 * Declares route operations on IPAddress values. CreateRoute takes destination, mask, gateway,
 * interface index and metric and returns a MIB_IPFORWARDROW that RemoveRoute accepts back. The
 * other members read interfaces, adapters, the default gateway and the route table.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace CybeDex.RouteManagement
{
    public interface IRouteHelper
    {
        MIB_IPFORWARDROW CreateRoute(IPAddress destination , IPAddress mask , IPAddress gateway , UInt32 ifIndex , UInt32 metric);
        void RemoveRoute(MIB_IPFORWARDROW route);
        MIB_IPINTERFACE_ROW GetInterfaceByIndex(uint ifIndex);
        IEnumerable<ManagedAdapterInfo> GetCurrentAdapters();
        Int32 GetInterfaceMetric(int interfaceIndex );
        IPAddress GetDefaultGateway();
        int GetDefaultActiveInterfaceIndex();
        MIB_IPFORWARDROW[] GetRouteTable();
    }
}
