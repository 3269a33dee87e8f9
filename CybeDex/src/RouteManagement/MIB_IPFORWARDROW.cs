using Newtonsoft.Json;

namespace CybeDex.RouteManagement
{
    /// <summary>
    /// MSDN Source: http://msdn.microsoft.com/en-us/library/aa366071.aspx
    /// </summary>
    public struct MIB_IPFORWARDROW 
    {
        /// <summary>
        /// The destination IPv4 address of this route. A value of 0.0.0.0 in a table entry specifies a default route. 
        /// </summary>
        public uint dwForwardDest;

        /// <summary>
        ///  The IPv4 subnet mask for this route (the DestinationMask member of the row entry). 
        /// </summary>
        public uint dwForwardMask;

        /// <summary>
        /// Value that specifies the class of service (TOS) for the route. For information about TOS, see RFC 1247 and Chapter 5 of RFC 1812. 
        /// </summary>
        public int dwForwardPolicy;

        /// <summary>
        /// The IPv4 address of the next hop. 
        /// </summary>
        public uint dwForwardNextHop;

        /// <summary>
        /// The index of the local interface through which the next hop of this route should be reached. 
        /// </summary>
        public uint dwForwardIfIndex;

        /// <summary>
        ///  The type of route. This member can be one of the values from the MIB_IPFORWARD_TYPE enumeration defined in the Ipifcons.h header file. 
        /// </summary>
        public ForwardType dwForwardType;

        /// <summary>
        /// The routing mechanism by which the route was learned. This member can be one of the values from the MIB_IPFORWARD_PROTO enumeration defined in the Ipifcons.h header file. 
        /// </summary>
        public ForwardProtocol dwForwardProto;

        /// <summary>
        ///  The age of the route, in seconds. 
        /// </summary>
        public uint dwForwardAge;

        /// <summary>
        /// The Autonomous System Number (ASN) of the next hop for this route. For information about ASNs, see RFC 1466. The value of this member might not be meaningful in all cases. If this information does not apply, this member is set to zero. On an NT-based system, the semantics of this member can be explained by the following definition of an enumerated type: NT_AUTOSTATIC - Specifies an autostatic route with a cleared autostatic flag (RTMSnRouteInfo member RouteFlags equals MIB_IPROUTE_ATTR_RejectDest | MIB_IPROUTE_ATTR_NoDestinationNetification). 
        /// </summary>
        public uint dwForwardNextHopAS;

        /// <summary>
        ///  The primary routing metric for this route. The semantics of this member are determined by the routing-protocol specified in the routing table entry. If this member is not used, its value should be set to -1. 
        /// </summary>
        public uint dwForwardMetric1;

        /// <summary>
        /// An alternative routing metric for this route. The semantics of this member are determined by the routing-protocol specified in the route's routing table entry. If this member is not used, its value should be set to -1. 
        /// </summary>
        public uint dwForwardMetric2;

        /// <summary>
        /// An alternative routing metric for this route. The semantics of this member are determined by the routing-protocol specified in the route's routing table entry. If this member is not used, its value should be set to -1. 
        /// </summary>
        public uint dwForwardMetric3;

        /// <summary>
        /// An alternative routing metric for this route. The semantics of this member are determined by the routing-protocol specified in the route's routing table entry. If this member is not used, its value should be set to -1. 
        /// </summary>
        public uint dwForwardMetric4;

        /// <summary>
        /// An alternative routing metric for this route. The semantics of this member are determined by the routing-protocol specified in the route's routing table entry. If this member is not used, its value should be set to -1.
        /// </summary>
        public uint dwForwardMetric5;
    }
}
