using Catel.IoC;
using Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CybeDex.RouteManagement
{
    public class RouteHelper : IRouteHelper
    {
        private ILogger Logger => ServiceLocator.Default.ResolveType<ILogger>();
        private INativeIpHelperRouteMethods NativeMethods => ServiceLocator.Default.ResolveType<INativeIpHelperRouteMethods>();

        /// <summary>
        /// Handles creation of a standard route in native Windows API. Will throw an exception if unable to create route.
        /// </summary>
        /// <param name="destination">Network portion of range to send. Ex: 192.168.1.0</param>
        /// <param name="mask">Destination mask. Ex: 192.168.1.0/24 -> 255.255.255.0</param>
        /// <param name="gateway">Next hop or interface for injecting route. Ex: 192.168.1.1</param>
        /// <param name="ifIndex">Interface to inject route into</param>
        /// <param name="metric">Permission of route, for most cases should be 0</param>
        /// <returns>MIB_IPFORWARDROW struct if function directly named CreateRoute</returns>
        public MIB_IPFORWARDROW CreateRoute(IPAddress destination, IPAddress mask, IPAddress gateway, uint ifIndex, uint metric)
        {
            MIB_IPFORWARDROW new_route = new MIB_IPFORWARDROW
            {
                dwForwardDest = (uint)destination.Address,
                dwForwardMask = (uint)mask.Address,
                dwForwardNextHop = (uint)gateway.Address,
                dwForwardIfIndex = ifIndex,
                dwForwardProto = ForwardProtocol.NetMGMT,
                dwForwardMetric1 = metric,//lower is higher priority.
                dwForwardPolicy = 0,//always 0
                dwForwardType = ForwardType.Direct,
                dwForwardAge = 0,
                dwForwardNextHopAS = 0, //always 0
                dwForwardMetric2 = 0,
                dwForwardMetric3 = 0,
                dwForwardMetric4 = 0,
                dwForwardMetric5 = 0
            };

            // The struct is returned unchanged on success so the caller can later pass it to
            // RemoveRoute.
            int retCode = NativeMethods.ManagedCreateIpForwardEntry(new_route);

            switch (retCode)
            {
                case 0:
                    return new_route;
                // Known codes get specific messages; every other nonzero code falls to the generic
                // message.
                case 2:
                    throw new ExternalException("Error creating route, 2 - ERROR_FILE_NOT_FOUND (probably an invalid interface index)" + $" Destination: {destination}; Mask: {mask}; Gateway: {gateway}; Interface: {ifIndex}; Metric: {metric}", retCode);
                case 5010:
                    throw new ExternalException("Error creating route, 5010 - ERROR_OBJECT_ALREADY_EXISTS (trying to create a duplicate route)" + $" Destination: {destination}; Mask: {mask}; Gateway: {gateway}; Interface: {ifIndex}; Metric: {metric}", retCode);
                default:
                    throw new ExternalException($"Error creating route. Error code: {retCode};" + $" Destination: {destination}; Mask: {mask}; Gateway: {gateway}; Interface: {ifIndex}; Metric: {metric}", retCode);
            }
        }

        /// <summary>
        /// Remove the route as provided in the route. All other properties will be ignored but destination, mask, and next hop must match the route in the table.
        /// </summary>
        /// <param name="route">Route that was returned on a call to CreateRoute</param>
        /// <returns>No return value if successful, throws ExternalException</returns>
        public void RemoveRoute(MIB_IPFORWARDROW route)
        {
            // Deleting a route that is already gone raises 1168 instead of succeeding silently.
            int retCode = NativeMethods.ManagedDeleteIpForwardEntry(route);

            switch (retCode)
            {
                case 0:
                    return;
                case 1168:
                    // Addresses here are logged as raw uint values, not dotted notation.
                    throw new ExternalException("Error deleting route. 1168 - ERROR_NOT_FOUND (the route does not exist)" + $" Destination: {route.dwForwardDest}; Mask: {route.dwForwardMask}; Gateway: {route.dwForwardNextHop}; Interface: {route.dwForwardIfIndex}; Metric: {route.dwForwardMetric1}", retCode);
                default:
                    throw new ExternalException($"Error deleting route. Error code: {retCode};" + $" Destination: {route.dwForwardDest}; Mask: {route.dwForwardMask}; Gateway: {route.dwForwardNextHop}; Interface: {route.dwForwardIfIndex}; Metric: {route.dwForwardMetric1}", retCode);
            }
        }

        /// <summary>
        /// Returns the routing metric for a network interface.
        /// </summary>
        public int GetInterfaceMetric(int interfaceIndex)
        {
            // Index is cast to uint, so a negative input becomes a large index and fails in the
            // native call.
            MIB_IPINTERFACE_ROW thisRow = GetInterfaceByIndex((uint)interfaceIndex);
            // Metric is cast to int; this assumes the system metric fits in a signed value.
            return (int)thisRow.Metric;
        }
       
        public IEnumerable<ManagedAdapterInfo> GetCurrentAdapters()
        {
            //wrap in managed classes
            return NativeMethods.ManagedGetAdaptersInfo().Select((a) => new ManagedAdapterInfo(a));
        }
        
        /// <summary>
        /// Same as GetIpInterfaceEntry; sets family, luid to 0, and sets interfaceindex to the value of parameter ifIndex.
        /// PLEASE NOTE: that these sets are important for proper result retrieval
        /// </summary>
        /// <param name="ifIndex">Interface number to retrieve</param>
        /// <returns>MIB_IPINTERFACE_ROW with all fields populated by system</returns>
        public MIB_IPINTERFACE_ROW GetInterfaceByIndex(uint ifIndex)
        {
            MIB_IPINTERFACE_ROW return_struct = new MIB_IPINTERFACE_ROW();
            return_struct.InterfaceIndex = ifIndex;
            // Family must be IPv4 and LUID zero so the lookup is done by InterfaceIndex alone.
            return_struct.Family = ADDRESS_FAMILY.AF_INET;
            return_struct.InterfaceLuid = 0;

            return NativeMethods.ManagedGetIpInterfaceEntry(return_struct);
        }

        /// <summary>
        /// Finds the default network gateway as provided by the network interface rather than the route table.
        /// </summary>
        /// <returns>IPAddress for default gateway or if not found, null</returns>
        public IPAddress GetDefaultGateway()
        {
            // Returns the first match in enumeration order; with several active gateways which one
            // wins depends on that order.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties()?.GatewayAddresses)
                .Select(g => g?.Address)
                .Where(a => a != null)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Where(a => Array.FindIndex(a.GetAddressBytes(), b => b != 0) >= 0)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns the interface index for the network interface that our internet traffic goes through
        /// </summary>
        /// <returns>Index or 0, if no index found</returns>
        public int GetDefaultActiveInterfaceIndex()
        {
            try
            {
                // Tunnel adapters are excluded so the existing VPN interface is not picked as the
                // internet interface.
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Where(n => n.GetIPProperties()?.GatewayAddresses
                        .Where(g => g.Address != null)
                        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Where(a => Array.FindIndex(a.Address.GetAddressBytes(), b => b != 0) >= 0)
                        .Any() == true).First();

                // GetIPv4Properties can return null for an interface without IPv4, which would
                // also land in the catch.
                return nic.GetIPProperties().GetIPv4Properties().Index;
            }
            catch (System.Exception e)
            {
                // Error occurs when there are no valid interfaces (network adapter is disabled)
                Logger.Log(AlertLevels.Error, $"GetDefaultActiveInterface threw an error: {e.Message}");
            }

            // If we catch, log and return 0
            Logger.Log(AlertLevels.Error, "GetDefaultActiveInterface wasn't able to retrieve default network interface");
            // 0 is the "not found" result; callers must treat it as no interface rather than a
            // real index.
            return 0;
        }

        /// <summary>
        /// Returns IP forwarding table according to managed NativeMethods
        /// </summary>
        /// <returns></returns>
        public MIB_IPFORWARDROW[] GetRouteTable()
        {
            // Sorted order is requested, so rows come back ordered by destination then next hop.
            return NativeMethods.ManagedGetIpForwardTable(true).table;
        }
    }
}
