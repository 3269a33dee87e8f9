using System.Net;
using System.Runtime.InteropServices;

namespace CybeDex.PInvoke.Structs
{
    /// <summary>
    /// ras.h's RASIPADDR: an IPv4 address as its four bytes in network order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RASIPAddr
    {
        public byte a;
        public byte b;
        public byte c;
        public byte d;

        public RASIPAddr(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            a = bytes[0];
            b = bytes[1];
            c = bytes[2];
            d = bytes[3];
        }
    }
}
