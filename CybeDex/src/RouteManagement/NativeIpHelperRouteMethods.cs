using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CybeDex.RouteManagement
{
    public class NativeIpHelperRouteMethods : INativeIpHelperRouteMethods
    {
        /// <summary>
        /// Returned by the IP Helper size queries when the supplied buffer is too small; the needed
        /// size is written back.
        /// </summary>
        const int ERROR_BUFFER_OVERFLOW = 111;

        //Windows function signatures
        [DllImport("Iphlpapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern int CreateIpForwardEntry(ref MIB_IPFORWARDROW pRoute);
        [DllImport("Iphlpapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern int SetIpForwardEntry(ref MIB_IPFORWARDROW pRoute);
        [DllImport("Iphlpapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern int DeleteIpForwardEntry(ref MIB_IPFORWARDROW pRoute);
        [DllImport("Iphlpapi", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);
        [DllImport("Iphlpapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref long pBufOutLen);
        [DllImport("Iphlpapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern int GetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW Row);

        /// <summary>
        /// Managed call to CreateIpForwardEntry
        /// </summary>
        /// <param name="pRoute"></param>
        /// <returns></returns>
        public int ManagedCreateIpForwardEntry(MIB_IPFORWARDROW pRoute)
        {
            return CreateIpForwardEntry(ref pRoute);
        }

        /// <summary>
        /// Managed call to SetIpForwardEntry
        /// </summary>
        /// <param name="pRoute"></param>
        /// <returns></returns>
        public int ManagedSetIpForwardEntry(MIB_IPFORWARDROW pRoute)
        {
            return SetIpForwardEntry(ref pRoute);
        }

        public int ManagedDeleteIpForwardEntry(MIB_IPFORWARDROW pRoute)
        {
            return DeleteIpForwardEntry(ref pRoute);
        }

        /// <summary>
        /// Managed call to GetIpForwardTable - returns the entire IP forwarding table and retains
        /// the original parameter bOrder
        /// </summary>
        /// <param name="bOrder">If this parameter is TRUE, the returned IP forwarding table is sorted
        /// in ascending order by destination IP address, next hop IP address, and then by other criteria, 
        /// in the order the criteria are listed in the MIB_IPFORWARDROW structure.</param>
        /// <returns>The IP route table includes active IPv4 unicast (type 3) routes. 
        /// The table does not include multicast routes or broadcast routes or IPv6 routes.</returns>
        public MIB_IPFORWARDTABLE ManagedGetIpForwardTable(bool bOrder)
        {
            // The first call passes no buffer so the system reports the required size in
            // buffCount.
            IntPtr buffer = IntPtr.Zero;
            int buffCount = 0;

            int retCode = GetIpForwardTable(buffer, ref buffCount, bOrder);
            // 122 is also accepted as a too-small-buffer result, so either code triggers the sized
            // retry.
            if (retCode == ERROR_BUFFER_OVERFLOW || retCode == 122)
            {
                // Allocated at exactly the size the first call reported; if the table grows
                // between the two calls the second call fails and throws below.
                buffer = Marshal.AllocHGlobal(buffCount);
                retCode = GetIpForwardTable(buffer, ref buffCount, bOrder);
            }

            if (retCode != 0)
            {
                // Frees the buffer on failure too; when no allocation happened the buffer is still
                // IntPtr.Zero.
                Marshal.FreeHGlobal(buffer);
                throw new ExternalException($"GetIpForwardTable failed with return code {retCode}", retCode);
            }

            // Only the count header is meaningful here; the row array is read by hand below
            // because the native rows follow inline.
            MIB_IPFORWARDTABLE routingTable = (MIB_IPFORWARDTABLE)Marshal.PtrToStructure(buffer, typeof(MIB_IPFORWARDTABLE));
            MIB_IPFORWARDROW[] table = new MIB_IPFORWARDROW[routingTable.dwNumEntries];

            // Rows start right after the 4-byte count, e.g. buffer + 4, then each row advances by
            // the managed size of MIB_IPFORWARDROW.
            IntPtr tablePtr = (IntPtr)((long)buffer + Marshal.SizeOf(routingTable.dwNumEntries));
            for (int i = 0; i < routingTable.dwNumEntries; ++i)
            {
                table[i] = (MIB_IPFORWARDROW)Marshal.PtrToStructure(tablePtr, typeof(MIB_IPFORWARDROW));
                tablePtr = (IntPtr)((long)tablePtr + Marshal.SizeOf(typeof(MIB_IPFORWARDROW)));
            }

            // The rows are copied into managed structs, so the native buffer can be freed
            // immediately after.
            routingTable.table = table;

            Marshal.FreeHGlobal(buffer);

            return routingTable;
        }

        /// <summary>
        /// Retrieves adapters information
        /// </summary>
        /// <returns>All adapters and their properties in a list</returns>
        public IEnumerable<IP_ADAPTER_INFO> ManagedGetAdaptersInfo()
        {
            // Starts with room for one adapter; if there are more the system reports the full size
            // and the buffer is grown.
            long adapterListSize = Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
            IntPtr adapterList = Marshal.AllocHGlobal(new IntPtr(adapterListSize));

            int retCode = GetAdaptersInfo(adapterList, ref adapterListSize);

            if (retCode == ERROR_BUFFER_OVERFLOW)
            {
                // ReAllocHGlobal may move the block, so the reassigned pointer must be used for
                // the retry and the free.
                adapterList = Marshal.ReAllocHGlobal(adapterList, (IntPtr)adapterListSize);
                retCode = GetAdaptersInfo(adapterList, ref adapterListSize);
            }

            if (retCode != 0)
            {
                Marshal.FreeHGlobal(adapterList);
                throw new ExternalException($"GetAdaptersInfo failed with return code {retCode}", retCode);
            }

            // Adapters form a linked list inside the same buffer, each Next pointing into it, so
            // it is walked before the single free.
            IntPtr current = adapterList;
            List<IP_ADAPTER_INFO> adapters = new List<IP_ADAPTER_INFO>();
            // A do-while reads at least one entry; this relies on a success code meaning the
            // buffer holds one or more adapters.
            do
            {
                var adapter = (IP_ADAPTER_INFO)Marshal.PtrToStructure(current, typeof(IP_ADAPTER_INFO));
                adapters.Add(adapter);
                current = adapter.Next;
            } while (current != IntPtr.Zero);

            // Freed after the walk; the copied structs must not keep using pointers into this
            // buffer.
            Marshal.FreeHGlobal(adapterList);

            return adapters;
        }
        
        /// <summary>
        /// Get net interface info.  On entry, Row.InterfaceIndex field must specify the interface.
        /// Row.Family must match all future calls
        /// </summary>
        /// <param name="row">On exit, contains additional information including Metric</param>
        /// <returns>Same as Row parameter</returns>
        public MIB_IPINTERFACE_ROW ManagedGetIpInterfaceEntry(MIB_IPINTERFACE_ROW row)
        {
            // The row is passed by value and filled through ref on a local copy, so the caller
            // only sees results through the return value.
            int ret_code = GetIpInterfaceEntry(ref row);
            if (ret_code == 0) return row;
            throw new ExternalException($"GetIpInterfaceEntry failed with return code {ret_code}", ret_code);
        }
    }
}
