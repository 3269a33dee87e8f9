using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using JaltaVan.Messaging;

namespace JaltaVan.Channels
{
    /// <summary>
    ///     According to the delegate by the same name this represents an inter-process communication channel betwen two processes, and
    ///     exposes abilities to both send messages over that channel as well as to listen and launch handlers upon receipt of messages,
    ///     which is modeled by <see cref="IReceiver"/>.
    /// </summary>
    public interface ICommunicator : IReceiver, IDisposable, ISender
    {
        /// <summary>
        /// Returns a new Tag.
        /// </summary>
        /// <returns></returns>
        Tag GetNewTag();


        /// <summary>
        /// The handler runs only for messages of TMessage whose tag matches the given tag, so a
        /// reply reaches only the request that carries the same tag.
        /// </summary>
        void Register<TMessage>(Action<TMessage, Tag> handler, Tag tag)
            where TMessage : ISerializable;

        /// <summary>
        /// The removal matches on both the handler and the tag, so both must equal the values given
        /// at registration.
        /// </summary>
        void Unregister<TMessage>(Action<TMessage, Tag> handler, Tag tag)
            where TMessage : ISerializable;

        /// <summary>
        ///     Creates a task that will be completed when this communicator resolves a message of type TMessage.
        /// </summary>
        /// <typeparam name="TMessage">The message type to wait for.</typeparam>
        /// <param name="token">Token to monitor for cancellation</param>
        /// <param name="tag">The <see cref="Tag"/> that was assigned to the message (by the <see cref="ICommunicator.Send"/> method</param>
        /// <param name="timeout">A timeout. If this ICommunicator has not resolved this message type before this timeout
        /// elapses then the Task will be cancelled. Also, the cancellation token will be cancelled.</param>
        /// <returns>A task that completes with the first resolved messge of TMessage.</returns>
        Task<TMessage> WaitFor<TMessage>(CancellationToken token, TimeSpan timeout, Tag tag)
            where TMessage : ISerializable;
        /// <summary>
        ///     Sends the message asynchronously to another process.
        /// </summary>
        /// <typeparam name="TMessage"></typeparam>
        /// <param name="message"></param>
        /// <param name="token"></param>
        /// <param name="timeout"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        Task Send<TMessage>(TMessage message, CancellationToken token, TimeSpan timeout, Tag tag)
         where TMessage : ISerializable;

        /// <summary>
        /// Sends the message and waits for and returns the Response of the given type.
        /// </summary>
        /// <typeparam name="TMessage">Type of message to send.</typeparam>
        /// <typeparam name="TResponse">Type of message expected in response to this message.</typeparam>
        /// <param name="token">CancelationToken with which to check for cancellation</param>
        /// <param name="timeout">Timeout</param>
        /// <param name="tag">the tag associated with this message & response. If not provided will reuse the same as the incoming message's tag.<see cref="ICommunicator.Send{TMessage}(TMessage message,System.Threading.CancellationToken token,System.TimeSpan timeout,Tag tag)"/></param>
        /// <param name="message">the message to send.</param>
        /// <returns></returns>
        Task<TResponse> Send<TMessage, TResponse>(TMessage message, CancellationToken token, TimeSpan timeout, Tag tag = null)
            where TMessage : ISerializable where TResponse : ISerializable;
    }
}
