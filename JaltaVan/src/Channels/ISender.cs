using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace JaltaVan.Channels
{
    /// <summary>
    ///     Sends messages to something (most likely another process bound by a some communication channel).
    /// </summary>
    public interface ISender : IDisposable
    {
        /// <summary>
        ///     Whether or not this sender is currently connected to another process. 
        /// </summary>
        bool IsConnected { get;  }

        /// <summary>
        ///     Sends a message asynchronously to another process.
        /// </summary>
        /// <typeparam name="TMessage">The Serializable message type to send.</typeparam>
        /// <param name="message">The message to send to another process</param>
        /// <param name="token">Token to monitor for cancellation</param>
        /// <param name="timeout">Cancels if another precess ackonwledges receipt of the message before this elapses.</param>
        /// <returns></returns>
        Task Send<TMessage>(TMessage message, CancellationToken token, TimeSpan timeout)
            where TMessage : ISerializable;
    }
}
