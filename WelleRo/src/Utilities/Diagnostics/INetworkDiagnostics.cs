using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelleRo.Utilities.Diagnostics
{
    /// <summary>
    /// Runs the system's ping and traceroute against a host and returns what they print.
    /// </summary>
    public interface INetworkDiagnostics
    {
        Task<string> PingWithSystemAsync(Uri address, int count = 10,
            TimeSpan? pingTimeout = null, CancellationToken? cancellationToken = null);

        Task<string> TracerouteWithSystemAsync(Uri address,
            TimeSpan? replyTimeout = null,
            CancellationToken? cancellationToken = null);
    }
}
