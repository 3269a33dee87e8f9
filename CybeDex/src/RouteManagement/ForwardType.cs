namespace CybeDex.RouteManagement
{
    /// <summary>
    /// Source: http://msdn.microsoft.com/en-us/library/aa814493(v=VS.85).aspx
    /// </summary>
    public enum ForwardType
    {
        /// <summary>
        /// Some other type not specified in RFC 1354. Refer to local administrator or RFC
        /// </summary>
        Other = 1,

        /// <summary>
        /// An invalid route. This value can result from a route added by means of 
        /// ICMP, ARP, or ICMPv6 where the target is unreachable. It can also result 
        /// from an administratively configured static route and is used to discard 
        /// datagrams. 
        /// </summary>
        Invalid = 2,

        /// <summary>
        /// Local interface
        /// </summary>
        Direct = 3,

        /// <summary>
        /// Remote destination, more remote-system routes to follow
        /// </summary>
        Indirect = 4,
    }
}
