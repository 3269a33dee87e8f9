using System.Runtime.InteropServices;

namespace CybeDex.PInvoke.Structs
{
    /// <summary>
    /// No StructLayout attribute is given, so the struct uses the default sequential layout.
    /// szIpAddress holds 15 chars plus a terminator, which fits a dotted IPv4 address.
    /// </summary>
    public struct RASPPPIP
    {
        public int dwSize;
        public int dwError;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string szIpAddress;
    }
}
