using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CybeDex.Structs;

namespace DrasaVo.Core.Services
{
    /// <summary>
    /// The server list, the selected server and the pings, as the service publishes them.
    /// </summary>
    public interface IServersService : IInitializable
    {
        VpnServerInfo CurrentServer { get; }

        IReadOnlyList<VpnServerInfo> Servers { get; }

        /// <summary>
        /// The average ping of each server, by FQDN.
        /// </summary>
        ConcurrentDictionary<string, string> CachedAveragePings { get; set; }

        Task<bool> TryPingCurrentServers();

        Task<bool> TryRefreshServers();

        Task<bool> TryRefreshServers(TimeSpan timeout, CancellationToken token, bool forceUpdate = false);
    }
}
