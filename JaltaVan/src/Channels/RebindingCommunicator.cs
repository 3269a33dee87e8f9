/*
 * Wraps a replaceable ICommunicator so that callers can register handlers and hold one reference
 * while the real channel comes and goes. Every handler registration is recorded per message type.
 * When a new inner communicator is assigned through WrappedCommunicator, all recorded
 * registrations are replayed on it, it is started, and the previous one is unhooked and disposed.
 * The inner communicator's failure events are re-raised as this object's own. Send and WaitFor
 * calls go through ExecuteIpcCall: it fetches the bound communicator, or raises
 * UseAttemptedWhileDisconnected and throws when none is bound, and it reports IOExceptions through
 * IpcIoError before rethrowing them.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Catel.Collections;

using JaltaVan.Messaging;

using Log;

#endregion // Using Directives

namespace JaltaVan.Channels
{
    /// <summary>
    /// A wrapper for an <see cref="ICommunicator" /> that allows the instance to be re-assigned with a
    /// different implementation.
    /// </summary>
    /// <remarks>
    /// This class is useful for initializing the communication layer with an unconnected communicator which can later be
    /// bound to an actual communication channel when it becomes available.
    /// </remarks>
    public class RebindingCommunicator
        : ICommunicator
    {
        #region Fields

        private const string ClassName = nameof(RebindingCommunicator);
        /// <summary>
        /// Guards the bound communicator and the disposed flag. The setter takes it before
        /// _registrations, so the two locks are always taken in that order.
        /// </summary>
        private readonly object _syncObject = new object();
        private bool _isDisposed;

        /// <summary>
        /// Null while disconnected. Reads and writes go through the WrappedCommunicator property,
        /// except for IsConnected and the forwarding in Register and Unregister.
        /// </summary>
        private ICommunicator _wrappedCommunicator;

        /// <summary>
        /// The recorded registrations, keyed by message type, that are replayed on every newly
        /// bound communicator. Access is serialized by locking the dictionary itself.
        /// </summary>
        private readonly IDictionary<Type, IList<IRegistration>> _registrations;
        private readonly ITagFactory _tagFactory;

        #endregion

        #region Events

        /// <inheritdoc />
        public event EventHandler<string> DeserializationFailed;

        /// <inheritdoc />
        public event EventHandler<Exception> MessageHandlerThrewException;


        /// <inheritdoc />
        public event EventHandler<object> ResolutionFailed;

        /// <summary>
        /// Occurs when connection is lost.
        /// </summary>
        public event Action ConnectionLost;

        /// <summary>
        /// Occurs when a communication-related IOException is thrown.
        /// </summary>
        public event Action<IOException> IpcIoError;

        /// <summary>
        /// Occurs when an IPC call is attempted while disconnected.
        /// </summary>
        public event Action UseAttemptedWhileDisconnected;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RebindingCommunicator" /> class.
        /// </summary>
        public RebindingCommunicator(ITagFactory tagFactory)
        {
            // Starts with nothing bound; until WrappedCommunicator is set, registrations are only
            // recorded and IPC calls throw.
            _registrations = new Dictionary<Type, IList<IRegistration>>();
            _tagFactory = tagFactory ?? throw new ArgumentNullException(nameof(tagFactory));
        }

        #endregion

        #region ICommunicator implementation

        /// <inheritdoc />
        public void Start()
        {
        }

        /// <summary>
        /// Gets or sets the wrapped communicator.
        /// </summary>
        public ICommunicator WrappedCommunicator
        {
            get
            {
                lock (_syncObject)
                {
                    ThrowIfDisposed();
                    return _wrappedCommunicator;
                }
            }

            set
            {
                // What to do is decided under the lock, while tearing down the old communicator
                // and raising ConnectionLost happen after it is released.
                ICommunicator toSetup, toTeardown = null;
                var raiseLostConnection = false;
                lock (_syncObject)
                {
                    ThrowIfDisposed();
                    toTeardown = WrappedCommunicator;
                    toSetup = value;

                    // Assigning the current value again is a no-op; nothing is torn down or
                    // replayed.
                    if (toTeardown == toSetup)
                    {
                        // No changes
                        return;
                    }

                    // Cleared first, so that if setup throws, no communicator stays bound.
                    _wrappedCommunicator = null;
                    if (toSetup != null)
                    {
                        // Connected to something new
                        lock (_registrations)
                        {
                            _wrappedCommunicator = SetupCommunicator(toSetup);
                        }
                        // The new communicator is started only after every recorded handler has
                        // been registered on it.
                        _wrappedCommunicator.Start();
                    }
                    else if (toTeardown != null)
                    {
                        // Connection is lost - fall through
                        raiseLostConnection = true;
                    }
                }

                if (toTeardown != null)
                {
                    // The old communicator is always unhooked and disposed, whether it was
                    // replaced or removed.
                    TearDownCommunicator(toTeardown);
                }

                if (raiseLostConnection)
                {
                    ConnectionLost?.Invoke();
                }
            }
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Clean up the object and unregister for events and resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Cleans up managed and unmanaged resources.
        /// </summary>
        /// <param name="disposing">True if being called from Dispose(), false if being called from the finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path does cleanup; a call with disposing false returns
            // immediately.
            if (!disposing)
            {
                return;
            }

            lock (_syncObject)
            {
                if (_isDisposed)
                {
                    return;
                }

                // Clean up managed resources
                WrappedCommunicator = null;

                DeserializationFailed = null;
                MessageHandlerThrewException = null;
                ResolutionFailed = null;
                ConnectionLost = null;
                IpcIoError = null;
                UseAttemptedWhileDisconnected = null;
                // Recorded registrations are dropped, so nothing would be replayed even if the
                // flag check were bypassed.
                _registrations.Clear();

                _isDisposed = true;
            }
        }

        #endregion

        #region ISender implementation

        /// <inheritdoc />
        public bool IsConnected
        {
            get
            {
                // Reports false while nothing is bound.
                return _wrappedCommunicator?.IsConnected ?? false;
            }
        }

        /// <inheritdoc />
        public void Register<TMessage>(Action<TMessage> handler) where TMessage : ISerializable
        {
            ThrowIfDisposed();
            var messageType = typeof(TMessage);
            lock (_registrations)
            {
                // Creates the per-type list on first use.
                if (!_registrations.ContainsKey(messageType))
                {
                    _registrations.Add(messageType, new List<IRegistration>());
                }
                var registrationsForMessageType = _registrations[messageType];
                // Adding the same handler twice is ignored, so the replay after a rebind never
                // registers duplicates.
                if (registrationsForMessageType.Any(r => r.Matches(handler)))
                {
                    return;
                }
                registrationsForMessageType.Add(new Registration<TMessage>(handler));
                // The registration is recorded even while disconnected; it reaches a communicator
                // bound later through the replay in SetupCommunicator.
                _wrappedCommunicator?.Register(handler);
            }
        }

        /// <inheritdoc />
        public void Resolve(object item)
        {
            // Throws while disconnected, like the IPC calls, but does not go through the
            // IOException reporting.
            var communicator = GetValidatedCommunicator();
            communicator.Resolve(item);
        }

        /// <inheritdoc />
        public void Unregister<TMessage>(Action<TMessage> handler) where TMessage : ISerializable
        {
            var messageType = typeof(TMessage);
            lock (_registrations)
            {
                // Unlike Register, this does not check for disposal first. An unknown message type
                // gets an empty list, so the loop below simply finds nothing.
                if (!_registrations.ContainsKey(messageType))
                {
                    _registrations.Add(messageType, new List<IRegistration>());
                }
                var registrationsForMessageType = _registrations[messageType];
                for (var i = 0; i < registrationsForMessageType.Count; i++)
                {
                    if (registrationsForMessageType[i].Matches(handler))
                    {
                        registrationsForMessageType.RemoveAt(i);
                        // Steps back after RemoveAt so the element that shifted into slot i is
                        // checked too; every matching entry is removed.
                        i--;
                    }
                }
                // Forwarded even when no recorded entry matched.
                _wrappedCommunicator?.Unregister(handler);
            }
        }

        /// <inheritdoc />
        public Task<TMessage> WaitFor<TMessage>(CancellationToken token, TimeSpan timeout)
            where TMessage : ISerializable
        {
            return ExecuteIpcCall(c => c.WaitFor<TMessage>(token, timeout));
        }

        /// <inheritdoc />
        public Task Send<TMessage>(TMessage message, CancellationToken token, TimeSpan timeout) where TMessage : ISerializable
        {
            return ExecuteIpcCall(c => c.Send(message, token, timeout));
        }

        #endregion

        #region TaggingResolver and TaggingSender extensions

        /// <summary>
        /// Gets a new tag.
        /// </summary>
        /// <returns>Tag.</returns>
        public Tag GetNewTag()
        {
            return _tagFactory.GetNewTag();
        }

        /// <inheritdoc />
        public void Register<TMessage>(Action<TMessage, Tag> handler, Tag tag) where TMessage : ISerializable
        {
            ThrowIfDisposed();
            var messageType = typeof(TMessage);
            lock (_registrations)
            {
                if (!_registrations.ContainsKey(messageType))
                {
                    _registrations.Add(messageType, new List<IRegistration>());
                }
                var registrationsForMessageType = _registrations[messageType];
                // A tagged registration is a duplicate only when both the handler and the tag
                // match.
                if (registrationsForMessageType.Any(r => r.Matches(handler, tag)))
                {
                    return;
                }
                registrationsForMessageType.Add(new Registration<TMessage>(handler, tag));
                // As with the untagged Register, this is recorded while disconnected and replayed
                // on the next bound communicator.
                _wrappedCommunicator?.Register(handler, tag);
            }
        }

        /// <inheritdoc />
        public void Unregister<TMessage>(Action<TMessage, Tag> handler, Tag tag) where TMessage : ISerializable
        {
            ThrowIfDisposed();
            var messageType = typeof(TMessage);
            lock (_registrations)
            {
                if (!_registrations.ContainsKey(messageType))
                {
                    _registrations.Add(messageType, new List<IRegistration>());
                }
                var registrationsForMessageType = _registrations[messageType];
                // Same removal loop as the untagged Unregister, matching on both handler and tag.
                for (var i = 0; i < registrationsForMessageType.Count; i++)
                {
                    if (registrationsForMessageType[i].Matches(handler, tag))
                    {
                        registrationsForMessageType.RemoveAt(i);
                        i--;
                    }
                }
                _wrappedCommunicator?.Unregister(handler, tag);
            }
        }

        /// <inheritdoc />
        public Task Send<TMessage>(TMessage message, CancellationToken token, TimeSpan timeout, Tag tag) where TMessage : ISerializable
        {
            return ExecuteIpcCall(c => c.Send(message, token, timeout, tag));
        }

        /// <inheritdoc />
        public Task<TResponse> Send<TMessage, TResponse>(TMessage message, CancellationToken token, TimeSpan timeout,
            Tag tag = null) where TMessage : ISerializable
            where TResponse : ISerializable
        {
            // The whole request/response runs on the inner communicator bound at the time of the
            // call; a rebind during the call does not move it.
            return ExecuteIpcCall(c => c.Send<TMessage, TResponse>(message, token, timeout, tag));
        }

        /// <inheritdoc />
        public Task<TResponse> WaitFor<TResponse>(CancellationToken token, TimeSpan timeout, Tag tag)
            where TResponse : ISerializable
        {
            return ExecuteIpcCall(c => c.WaitFor<TResponse>(token, timeout, tag));
        }

        #endregion

        #region Methods

        protected void OnDeserializationFailed(object sender, string message)
        {
            DeserializationFailed?.Invoke(this, message);
        }

        protected void OnMessageHandlerThrewException(object sender, Exception exception)
        {
            MessageHandlerThrewException?.Invoke(this, exception);
        }

        protected void OnResolutionFailed(object sender, object item)
        {
            ResolutionFailed?.Invoke(this, item);
        }

        private ICommunicator SetupCommunicator(ICommunicator communicator)
        {
            if (communicator == null)
            {
                throw new ArgumentNullException(nameof(communicator));
            }
            // Failure events are subscribed first, before the replay and the Start, so failures
            // raised by either are forwarded.
            communicator.DeserializationFailed += OnDeserializationFailed;
            communicator.MessageHandlerThrewException += OnMessageHandlerThrewException;
            communicator.ResolutionFailed += OnResolutionFailed;
            lock (_registrations)
            {
                foreach (var registrations in _registrations.Values)
                {
                    // Every recorded registration, tagged or untagged, is re-registered on the new
                    // communicator.
                    registrations?.ForEach(r => r.RegisterWithNewCommunicator(communicator));
                }
            }
            return communicator;
        }

        private void TearDownCommunicator(ICommunicator communicator)
        {
            if (communicator == null)
            {
                return;
            }
            // The using block disposes the communicator after its events are unhooked.
            using (communicator)
            {
                communicator.DeserializationFailed -= OnDeserializationFailed;
                communicator.MessageHandlerThrewException -= OnMessageHandlerThrewException;
                communicator.ResolutionFailed -= OnResolutionFailed;
            }
        }

        protected void ThrowIfDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(ClassName);
            }
        }

        /// <summary>
        /// Lets IOExceptions from the call be observed through IpcIoError and then rethrows them
        /// unchanged. A disconnected state throws through GetValidatedCommunicator and is not an
        /// IOException.
        /// </summary>
        private async Task ExecuteIpcCall(Func<ICommunicator, Task> ipcCall)
        {
            try
            {
                await ipcCall(GetValidatedCommunicator()).ConfigureAwait(false);
            }
            catch (IOException ioException)
            {
                IpcIoError?.Invoke(ioException);
                throw;
            }
        }

        /// <summary>
        /// Same as the non-generic overload, but passes through the call's result.
        /// </summary>
        private async Task<T> ExecuteIpcCall<T>(Func<ICommunicator, Task<T>> ipcCall)
        {
            try
            {
                return await ipcCall(GetValidatedCommunicator()).ConfigureAwait(false);
            }
            catch (IOException ioException)
            {
                IpcIoError?.Invoke(ioException);
                throw;
            }
        }

        private ICommunicator GetValidatedCommunicator()
        {
            // Reads the bound communicator once under the lock; the caller then uses that instance
            // even if a rebind follows.
            ThrowIfDisposed();
            var communicator = WrappedCommunicator;
            if (communicator == null)
            {
                // Raises the event before throwing, so subscribers hear of the attempt even if the
                // caller swallows the exception.
                UseAttemptedWhileDisconnected?.Invoke();
                throw new CommunicatorInstanceIsNotConnectedException("The RebindingCommunicator instance is not connected.");
            }
            return communicator;
        }

        #endregion
    }

    /// <summary>
    /// A recorded handler registration. It holds either an untagged handler or a tagged handler
    /// with its tag, so it can be matched for removal and replayed on a newly bound communicator.
    /// </summary>
    internal class Registration<TMessage> : IRegistration where TMessage : ISerializable
    {
        public bool IsTagged { get; }
        public Type MessageType { get; }

        readonly Action<TMessage, Tag> _taggedHandler;
        readonly Action<TMessage> _untaggedHandler;
        readonly Tag _tag;

        Registration()
        {
            _taggedHandler = null;
            _untaggedHandler = null;
            _tag = null;

            IsTagged = false;
            // Every registration records its message type, whichever public constructor is used.
            MessageType = typeof(TMessage);
        }

        public Registration(Action<TMessage> handler) : this()
        {
            _untaggedHandler = handler;
            IsTagged = false;
        }

        public Registration(Action<TMessage, Tag> handler, Tag tag) : this()
        {
            _taggedHandler = handler;
            _tag = tag;
            IsTagged = true;
        }

        public bool Matches<T>(Action<T> handler)
        {
            // An untagged registration never matches a tagged lookup, and a tagged one never
            // matches an untagged lookup. Handlers are compared with delegate equality.
            return !IsTagged && Equals(handler, _untaggedHandler);
        }

        public bool Matches<T>(Action<T, Tag> handler, Tag tag)
        {
            // Both the handler and the tag must be equal under their Equals.
            return IsTagged && Equals(handler, _taggedHandler) && Equals(tag, _tag);
        }

        public void RegisterWithNewCommunicator(ICommunicator communicator)
        {
            if (communicator == null)
            {
                throw new ArgumentNullException(nameof(communicator));
            }
            // The tagged form wins when set; an entry whose handler is null registers nothing.
            if (IsTagged && _taggedHandler != null)
            {
                communicator.Register(_taggedHandler, _tag);
                return;
            }
            if (_untaggedHandler != null)
            {
                communicator.Register(_untaggedHandler);
            }
        }
    }
}
