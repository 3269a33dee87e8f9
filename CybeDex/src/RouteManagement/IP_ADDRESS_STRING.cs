using System.Runtime.InteropServices;

namespace CybeDex.RouteManagement
{
    /// <summary>
    /// Source: http://msdn.microsoft.com/en-us/library/aa366068.aspx
    /// </summary>
    public struct IP_ADDRESS_STRING
    {
        /// <summary>
        /// A null-terminated array of char values containing an IP address.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Address;
    }
}
