/*
 * One node of a native linked list; Next points onward.
 */
using System;

namespace CybeDex.RouteManagement
{
    public struct IP_ADDR_STRING
    {
        public IntPtr Next;
        public IP_ADDRESS_STRING IpAddress;

        public IP_ADDRESS_STRING IpMask;

        public Int32 Context;
    }
}
