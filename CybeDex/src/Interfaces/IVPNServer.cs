/*
 * Contract for a VPN server entry: its name, address, location, rank, region, country and
 * supported protocols. It also has a pinned flag and a ping operation whose result arrives through
 * an event.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    public interface IVPNServer
    {
        [DataMember]
        string FQDN { get; set; }
        [DataMember]
        string Basename { get; set; }
        [DataMember]
        string IP { get; set; }
        [DataMember]
        string Location { get; set; }
        [DataMember]
        int Rank { get; set; }
        [DataMember]
        string Region { get; set; }
        [DataMember]
        List<Protocol> SupportedProtocols { get; set; }
        [DataMember]
        string CountryCode { get; set; }
        [DataMember]
        string Flag { get; set; }
        /// <summary>
        /// Unlike the fields above, IsPinned has no DataMember attribute.
        /// </summary>
        bool IsPinned { get; set; }
        void Ping();
        event PingCompletedEventHandler PingCompleted;
    }
}
