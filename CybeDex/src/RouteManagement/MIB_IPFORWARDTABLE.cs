/*
 * Marshals the count and only the first row; the remaining rows follow in native memory.
 */
using System.Runtime.InteropServices;

namespace CybeDex.RouteManagement
{
    public struct MIB_IPFORWARDTABLE
    {
        public uint dwNumEntries;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public MIB_IPFORWARDROW[] table;
    }
}
