using System.Collections.Generic;
using CybeDex.Enums;

namespace DrasaVo.Core.Interfaces
{
    /// <summary>
    /// A VPN server as the screens show it.
    /// </summary>
    public interface IServer
    {
        string CountryCode { get; }

        string FlagURI { get; }

        string Fqdn { get; }

        string FriendlyName { get; }

        string Region { get; }

        List<Protocol> SupportedProtocols { get; }

        HealthStatus Status { get; }
    }
}
