/*
 * Flag values that combine with |, e.g. Ip | Ipv6 = 12.
 */
using System;

namespace CybeDex.PInvoke.Enums
{
    [Flags]
    public enum RASNetworkProtocol
    {
        NetBEUI = 1, 
        Ipx = 2, 
        Ip = 4, 
        Ipv6 = 8,
    }
}
