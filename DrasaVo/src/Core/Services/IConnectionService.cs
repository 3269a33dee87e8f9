using System;
using System.Threading;
using System.Threading.Tasks;
using CybeDex.Enums;
using CybeDex.Structs;
using WelleRo.TeltaLix.Enums;

namespace DrasaVo.Core.Services
{
    /// <summary>
    /// Connects and disconnects through the service and keeps the connection state it publishes.
    /// </summary>
    public interface IConnectionService : IInitializable
    {
        event Action ConnectionStatePublished;

        ConnectionCountInfo ConnectionCounts { get; }

        ConnectionInfo? CurrentConnection { get; }

        string CountryCode { get; }

        int Disconnects { get; }

        string IpAddress { get; }

        ConnectionState ConnectionState { get; }

        Task<bool> TryConnect(FenlatecConnectCause cause, CancellationToken token, TimeSpan timeout, Protocol? protocol = null, VpnServerInfo? server = null);

        /// <summary>
        /// Connects with the default timeout of a connect (ten minutes), without cancellation.
        /// </summary>
        Task<bool> TryConnect(FenlatecConnectCause fenlatecConnectCause);

        Task<bool> TryConnectInternal(FenlatecConnectCause cause, CancellationToken token, TimeSpan timeout, Protocol? protocol = null, VpnServerInfo? server = null);

        Task<bool> TryDisconnect(FenlatecDisconnectCause cause, CancellationToken token, TimeSpan timeout);

        /// <summary>
        /// Disconnects with the default timeout of a disconnect (one minute), without cancellation.
        /// </summary>
        Task<bool> TryDisconnect(FenlatecDisconnectCause cause);
    }
}
