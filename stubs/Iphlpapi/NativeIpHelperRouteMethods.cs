// Stand-in for the IP Helper API's routing calls (iphlpapi.dll), which this host lacks, behind
// CybeDex's INativeIpHelperRouteMethods: the route table is the system's IPv4 routes
// (/proc/net/route) and the routes added through it, the adapters are the system's network
// interfaces with an IPv4 address and a PPP adapter for each connection of the RAS stand-in
// (stubs/rasapi32), and an interface's metric is the lowest metric of its routes (0 for an
// adapter without routes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using CybeDex;
using CybeDex.PInvoke.Structs;
using CybeDex.RouteManagement;

namespace Iphlpapi
{
    public class NativeIpHelperRouteMethods : INativeIpHelperRouteMethods
    {
        const int ERROR_NOT_FOUND = 1168;
        const int ERROR_OBJECT_ALREADY_EXISTS = 5010;
        const uint MIB_IF_TYPE_ETHERNET = 6, MIB_IF_TYPE_PPP = 23, MIB_IF_TYPE_LOOPBACK = 24;

        static readonly List<MIB_IPFORWARDROW> AddedRoutes = new List<MIB_IPFORWARDROW>();

        public MIB_IPFORWARDTABLE ManagedGetIpForwardTable(bool bOrder)
        {
            List<MIB_IPFORWARDROW> rows;
            lock (AddedRoutes)
                rows = SystemRoutes().Concat(AddedRoutes).ToList();
            if (bOrder)
                rows = rows.OrderBy(row => HostOrder(row.dwForwardDest)).ThenBy(row => HostOrder(row.dwForwardNextHop)).ToList();
            return new MIB_IPFORWARDTABLE { dwNumEntries = (uint)rows.Count, table = rows.ToArray() };
        }

        public IEnumerable<IP_ADAPTER_INFO> ManagedGetAdaptersInfo()
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                var address = networkInterface.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address == null)
                    continue;
                var mac = networkInterface.GetPhysicalAddress().GetAddressBytes();
                var macBuffer = new byte[8];
                Array.Copy(mac, macBuffer, Math.Min(mac.Length, 8));
                yield return new IP_ADAPTER_INFO
                {
                    AdapterName = networkInterface.Id,
                    AdapterDescription = networkInterface.Description,
                    Address = macBuffer,
                    AddressLength = (uint)Math.Min(mac.Length, 8),
                    Index = (int)IndexOf(networkInterface.Name),
                    Type = networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ? MIB_IF_TYPE_LOOPBACK : MIB_IF_TYPE_ETHERNET,
                    IpAddressList = AddressString(address.Address, address.IPv4Mask)
                };
            }

            // As Windows makes a PPP adapter for each dialed entry, described by the entry's name;
            // their indexes follow the system's.
            var index = Directory.GetDirectories("/sys/class/net").Select(folder => IndexOf(Path.GetFileName(folder))).DefaultIfEmpty(0u).Max();
            foreach (var connection in RasConnections())
            {
                yield return new IP_ADAPTER_INFO
                {
                    AdapterName = connection.szEntryName,
                    AdapterDescription = connection.szEntryName,
                    Index = (int)++index,
                    Type = MIB_IF_TYPE_PPP,
                    IpAddressList = AddressString(null, null)
                };
            }
        }

        /// <summary>
        /// Fills in the metric of the interface that row.InterfaceIndex names; ERROR_NOT_FOUND
        /// (as an exception, like the real wrapper) for an index that is no adapter's.
        /// </summary>
        public MIB_IPINTERFACE_ROW ManagedGetIpInterfaceEntry(MIB_IPINTERFACE_ROW row)
        {
            var metrics = SystemRoutes().Where(route => route.dwForwardIfIndex == row.InterfaceIndex).Select(route => route.dwForwardMetric1).ToList();
            if (metrics.Count == 0 && !ManagedGetAdaptersInfo().Any(adapter => adapter.Index == row.InterfaceIndex))
                throw new System.Runtime.InteropServices.ExternalException($"GetIpInterfaceEntry failed with return code {ERROR_NOT_FOUND}", ERROR_NOT_FOUND);
            row.Metric = metrics.DefaultIfEmpty(0u).Min();
            row.Connected = true;
            return row;
        }

        public int ManagedCreateIpForwardEntry(MIB_IPFORWARDROW pRoute)
        {
            lock (AddedRoutes)
            {
                if (AddedRoutes.Any(route => SameRoute(route, pRoute)))
                    return ERROR_OBJECT_ALREADY_EXISTS;
                AddedRoutes.Add(pRoute);
                return 0;
            }
        }

        public int ManagedSetIpForwardEntry(MIB_IPFORWARDROW pRoute)
        {
            lock (AddedRoutes)
            {
                int index = AddedRoutes.FindIndex(route => SameRoute(route, pRoute));
                if (index < 0)
                    return ERROR_NOT_FOUND;
                AddedRoutes[index] = pRoute;
                return 0;
            }
        }

        public int ManagedDeleteIpForwardEntry(MIB_IPFORWARDROW pRoute)
        {
            lock (AddedRoutes)
                return AddedRoutes.RemoveAll(route => SameRoute(route, pRoute)) > 0 ? 0 : ERROR_NOT_FOUND;
        }

        static bool SameRoute(MIB_IPFORWARDROW a, MIB_IPFORWARDROW b)
        {
            return a.dwForwardDest == b.dwForwardDest && a.dwForwardMask == b.dwForwardMask && a.dwForwardNextHop == b.dwForwardNextHop;
        }

        /// <summary>
        /// Each line of /proc/net/route: interface, destination, gateway, flags, refcnt, use,
        /// metric, mask, ...; the addresses are hex numbers in the byte order the row keeps.
        /// </summary>
        static IEnumerable<MIB_IPFORWARDROW> SystemRoutes()
        {
            const string routeTable = "/proc/net/route";
            if (!File.Exists(routeTable))
                yield break;
            foreach (var line in File.ReadAllLines(routeTable).Skip(1))
            {
                var fields = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 8)
                    continue;
                uint nextHop = Convert.ToUInt32(fields[2], 16);
                yield return new MIB_IPFORWARDROW
                {
                    dwForwardDest = Convert.ToUInt32(fields[1], 16),
                    dwForwardNextHop = nextHop,
                    dwForwardMask = Convert.ToUInt32(fields[7], 16),
                    dwForwardMetric1 = uint.Parse(fields[6]),
                    dwForwardIfIndex = IndexOf(fields[0]),
                    dwForwardType = nextHop == 0 ? ForwardType.Direct : ForwardType.Indirect,
                    dwForwardProto = ForwardProtocol.NetMGMT
                };
            }
        }

        /// <summary>
        /// The RAS connections, as the RAS connector enumerates them.
        /// </summary>
        static RASCONN[] RasConnections()
        {
            var connections = new RASCONN[1];
            connections[0].dwSize = Marshal.SizeOf(typeof(RASCONN));
            var size = connections[0].dwSize;
            if (RasNativeMethods.EnumConnections(connections, ref size, out var count) == 603)
            {
                connections = Enumerable.Range(0, count).Select(i => new RASCONN { dwSize = connections[0].dwSize }).ToArray();
                RasNativeMethods.EnumConnections(connections, ref size, out count);
            }
            return connections.Take(count).ToArray();
        }

        static uint IndexOf(string interfaceName)
        {
            var file = Path.Combine("/sys/class/net", interfaceName, "ifindex");
            return File.Exists(file) ? uint.Parse(File.ReadAllText(file).Trim()) : 0;
        }

        static uint HostOrder(uint address)
        {
            return (uint)IPAddress.NetworkToHostOrder((int)address);
        }

        static IP_ADDR_STRING AddressString(IPAddress address, IPAddress mask)
        {
            return new IP_ADDR_STRING
            {
                IpAddress = new IP_ADDRESS_STRING { Address = address?.ToString() },
                IpMask = new IP_ADDRESS_STRING { Address = mask?.ToString() }
            };
        }
    }
}
