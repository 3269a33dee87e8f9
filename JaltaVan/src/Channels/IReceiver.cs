using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using JaltaVan.Messaging;

namespace JaltaVan.Channels
{
    /// <summary>
    /// According to the delegrate by the same name this monitors an IPC channel for new messages, and allows resolution
    /// of handlers to messages. This is further extended by <see cref="ICommunicator"/> which allows for sending as well.
    /// </summary>
    public interface IReceiver : IDisposable
    {
        /// <summary>
        /// Raised when a message failed deserialization.
        /// </summary>
        event EventHandler<string> DeserializationFailed;

        /// <summary>
        ///     Raised when a message handler threw an exception.
        /// </summary>
        event EventHandler<Exception> MessageHandlerThrewException;

        /// <summary>
        /// Raised when an unhandled exception is detected.
        /// </summary>
        event EventHandler<object> ResolutionFailed; 

        /// <summary>
        /// Starts the communicator monitoring for new messages.
        /// </summary>
        void Start();

        /// <summary>
        ///     Registers a handler to take place of the "deafault" behavior. Generally this is for the client side processes
        ///     to prevent them from killing their underlying connections.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to wait for.</typeparam>
        /// <param name="handler">The handler to process the message upon arrival.</param>
        void Register<TMessage>(Action<TMessage> handler)
         where TMessage : ISerializable;

        /// <summary>
        /// Inject an item onto the communicator for processing/resolution.
        /// </summary>
        /// <param name="item">Item to inject</param>
        void Resolve(object item);

        /// <summary>
        ///     Removes a registered handler.
        /// </summary>
        /// <typeparam name="TMessage">The message type to remove the handler registration upon.</typeparam>
        /// <param name="handler">The handler used during registration.</param>
        void Unregister<TMessage>(Action<TMessage> handler)
         where TMessage : ISerializable;

        /// <summary>
        ///     Creates a task that will be completed when this communicator resolves a message of type TMessage.
        /// </summary>
        /// <typeparam name="TMessage">The message type to wait for.</typeparam>
        /// <param name="token">Token to monitor for cancellation</param>
        /// <param name="timeout">A timeout. If this ICommunicator has not resolved this message type before this timeout
        /// elapses then the Task will be cancelled. Also, the cancellation token will be cancelled.</param>
        /// <returns>A task whose result will be the first message of type TMessage that passes through this ICommunicator</returns>
        Task<TMessage> WaitFor<TMessage>(CancellationToken token, TimeSpan timeout)
         where TMessage : ISerializable;
    }
}
