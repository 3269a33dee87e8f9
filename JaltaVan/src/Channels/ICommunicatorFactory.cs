using System;
using System.Threading;
using System.Threading.Tasks;

namespace JaltaVan.Channels
{
    /// <summary>
    ///     Factory for creating ICommunicators that connect across Inter-Process boundaries.
    /// </summary>
    public interface ICommunicatorFactory
    {
        /// <summary>
        ///     Builds a new ICommunicator targeting another process from an established connecting
        ///     acting as our server.
        /// </summary>
        /// <param name="timeout">The timeout for connecting to another process.</param>
        /// <param name="token">Token to monitor for cancellation</param>
        /// <returns></returns>
        Task<ICommunicator> ConnectToServer(TimeSpan timeout,CancellationToken token);

        /// <summary>
        ///     Connects to another process as its client, building a new <see cref="ICommunicator"/>
        ///     to return.
        /// </summary>
        /// <param name="timeout">The timeout for connecting to another process.</param>
        /// <param name="token">Token to monitor for cancellation</param>
        /// <returns></returns>
        Task<ICommunicator> ConnectToClient(TimeSpan timeout,CancellationToken token);
    }
}
