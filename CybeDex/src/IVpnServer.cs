/*
 * Describes a server location as the service and client see it: its names, ranking, region and
 * health, the protocols it supports and a per-protocol view of its addresses and ports. It also
 * lets a caller ping the server over a chosen protocol, both as a task and through PingCompleted.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using CybeDex.Classes;
using CybeDex.Enums;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// A server location with its per-protocol endpoints, as the service and client use it.
    /// </summary>
    public interface IVpnServer
    {
        string Fqdn { get; set; }
        string Basename { get; set; }
        string Location { get; set; }
        int Rank { get; set; }
        string Region { get; set; }
        string Hub { get; set; }
        string ServerType { get; set; }
        List<Protocol> SupportedProtocols { get; set; }
        PerLocationProtocolConfigCollection ProtocolConfig { get; set; }
        string CountryCode { get; set; }
        HealthStatus Status { get; set; }
        string SpokeId { get; set; }
        string Flag { get; set; }
        bool IsPinned { get; set; }

        event PingCompletedEventHandler PingCompleted;

        string GetSpokeFor(Protocol protocol);
        string GetUrlFor(Protocol protocol);
        IEnumerable<string> GetAllIPs();
        string GetFqdnFor(Protocol protocol);
        string GetIpFor(Protocol protocol);
        PortRangeCollectionSpec GetPortsFor(Protocol protocol);
        /// <summary>
        /// Default parameter values come from the declaration the call is compiled against, so
        /// calls through this interface use 5000 ms and 255 whatever defaults an implementation
        /// declares.
        /// </summary>
        Task<PingReply> PingAsync(Protocol protocol, int timeoutMilliseconds = 5000, int ttl = 255);
        bool Supports(Protocol protocol);
        bool IsPrivateServer();
    }
}
