namespace CybeDex.RouteManagement
{
    /// <summary>
    /// Source: http://msdn.microsoft.com/en-us/library/aa814416.aspx
    /// </summary>
    public enum ForwardProtocol
    {
        /// <summary>
        /// Some other protocol not specified in RFC 50595
        /// </summary>
        Other = 1, 

        /// <summary>
        /// Local interface
        /// </summary>
        Local = 2, 

        /// <summary>
        /// Static route set by means of network management
        /// </summary>
        NetMGMT = 3, 

        /// <summary>
        /// Result of ICMP redirect
        /// </summary>
        ICMP = 4, 

        /// <summary>
        /// Exterior Gateway Protocol (EGP)
        /// </summary>
        EGP = 5,

        /// <summary>
        /// Gateway-to-Gateway Protocol (GGP)
        /// </summary>
        GGP = 6,

        /// <summary>
        /// Hello protocol
        /// </summary>
        Hello = 7,

        /// <summary>
        /// Routing Information Protocol (RIP)
        /// </summary>
        RIP = 8, 

        /// <summary>
        /// Intermediate System-to-Intermediate System (IS-IS) protocol
        /// </summary>
        IS_IS = 9, 

        /// <summary>
        /// End System-to-Intermediate System (ES-IS) protocol
        /// </summary>
        ES_IS = 10, 

        /// <summary>
        /// Cisco Interior Gateway Routing Protocol (IGRP)
        /// </summary>
        CISCO = 11, 

        /// <summary>
        /// BBN Shortest Path First (SPF) protocol
        /// </summary>
        BBN = 12, 

        /// <summary>
        /// Open Shortest Path First (OSPF) protocol
        /// </summary>
        OSPF = 13, 

        /// <summary>
        /// Border Gateway Protocol (BGP)
        /// </summary>
        BGP = 14, 

        /// <summary>
        /// Specifies an autostatic route with a cleared autostatic flag
        /// </summary>
        NT_AUTOSTATIC = 10002, 

        /// <summary>
        /// Specifies a static route (used to specify that an autostatic route was added IP on a remote access client) 
        /// </summary>
        NT_STATIC = 10006, 

        /// <summary>
        /// Like NT_STATIC, but the route does not cause a demand-dial.
        /// </summary>
        NT_STATIC_NON_DOD = 10007
    }
}
