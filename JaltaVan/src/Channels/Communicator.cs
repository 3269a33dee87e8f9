/*
 * Puts a receiver, a sender and a tagging resolver behind one ICommunicator. Register, WaitFor and
 * tagged Send add the message type and its Envelope wrapper to the serialization binder before
 * they use it. A tagged send wraps the message in an Envelope that carries a local id and the tag.
 * When the receiver reports an item it could not resolve, an envelope is unpacked: with no tag it
 * goes back to the receiver, and with a tag it goes to the tagging resolver's handlers. A
 * request/response call registers a one-shot tagged handler before sending and then awaits that
 * handler.
 */
#region Using Directives

using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

using JaltaVan.Messaging;
using JaltaVan.Messaging.Internal;
using JaltaVan.Messaging.Json;

using Log;

using WelleRo.Utilities.Exceptions;
using WelleRo.Threading;

#endregion // Using Directives

namespace JaltaVan.Channels
{
    /// <summary>
    /// Class Communicator.
    /// Implements the <see cref="ICommunicator" />
    /// </summary>
    /// <seealso cref="ICommunicator" />
    public class Communicator : ICommunicator
    {
        #region Fields

        private readonly ExceptionFormatter _exFormatter;
        /// <summary>
        /// Supplies the id stamped on each outgoing Envelope in the tagged Send.
        /// </summary>
        private readonly JaltaVan.Messaging.Internal.LocalIdCounter _localIdCounter;
        /// <summary>
        /// Shared by every RegisterType call. A type already in the binder is skipped, so repeated
        /// registrations cost nothing.
        /// </summary>
        private readonly IKnownTypesSerializationBinder _serializationBinder;
        private readonly ILogger _logger;
        private readonly IReceiver _receiver;
        private readonly ISender _sender;
        /// <summary>
        /// Holds the tagged handlers; envelopes that carry a tag are dispatched through it in
        /// ResolveEnvelope.
        /// </summary>
        private readonly ITaggingResolver _resolver;
        /// <summary>
        /// Creates new tags for callers and chains the incoming tag before it is passed to each
        /// tagged handler.
        /// </summary>
        private readonly ITagFactory _tagFactory;
        /// <summary>
        /// Set at the end of Dispose so that a second Dispose call returns without touching the
        /// disposed receiver or sender again.
        /// </summary>
        private bool _isDisposed;

        #endregion

        #region Events

        /// <summary>
        /// Occurs when [deserialization failed].
        /// </summary>
        public event EventHandler<string> DeserializationFailed;

        /// <summary>
        /// Occurs when [message handler threw exception].
        /// </summary>
        public event EventHandler<Exception> MessageHandlerThrewException;

        /// <summary>
        /// Occurs when [resolution failed].
        /// </summary>
        public event EventHandler<object> ResolutionFailed;

        #endregion

        #region Constructors

        /// <summary>
        /// Prevents a default instance of the <see cref="Communicator" /> class from being created.
        /// </summary>
        private Communicator()
        {
            // The public constructor chains here first, and the exception formatter and id counter
            // are created only here.
            _exFormatter = new ExceptionFormatter();
            _localIdCounter = new LocalIdCounter();
            _tagFactory = new TagFactory();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Communicator" /> class.
        /// </summary>
        /// <param name="receiver">Message receiver object.</param>
        /// <param name="sender">Message sender object.</param>
        /// <param name="resolver">The resolver.</param>
        /// <param name="serializationBinder">Message serialization binder.</param>
        /// <param name="tagFactory">The tag factory.</param>
        /// <param name="logger">The logger.</param>
        /// <exception cref="ArgumentNullException">receiver</exception>
        /// <exception cref="ArgumentNullException">resolver</exception>
        /// <exception cref="ArgumentNullException">sender</exception>
        /// <exception cref="ArgumentNullException">serializationBinder</exception>
        /// <exception cref="ArgumentNullException">tagFactory</exception>
        internal Communicator(IReceiver receiver, ISender sender,
            ITaggingResolver resolver, IKnownTypesSerializationBinder serializationBinder, ITagFactory tagFactory, ILogger logger = null)
            : this()
        {
            // The logger is optional; every log call below uses the null-conditional operator, so
            // a null logger just skips logging.
            _logger = logger;
            // Each required collaborator is checked in argument order, so the first null one named
            // in the exception is the one that failed.
            _receiver = receiver ?? throw new ArgumentNullException(nameof(receiver));
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _sender = sender ?? throw new ArgumentNullException(nameof(sender));
            _serializationBinder = serializationBinder ?? throw new ArgumentNullException(nameof(serializationBinder));
            _tagFactory = tagFactory ?? throw new ArgumentNullException(nameof(tagFactory));

            // Receiver failures are forwarded through these handlers. Within this class, tagged
            // envelopes reach the tagging resolver only through OnResolutionFailed, so that
            // subscription is what connects tagged handlers to incoming data.
            _receiver.DeserializationFailed += OnDeserializationFailed;
            _receiver.MessageHandlerThrewException += OnHandlerThrewException;
            _receiver.ResolutionFailed += OnResolutionFailed;

            // Registers Tag and Envelope<Tag> with the binder up front, so the binder knows the
            // tag type before any tagged traffic.
            RegisterType<Tag>(_serializationBinder, true);
        }

        #endregion

        #region ICommunicator Members

        /// <summary>
        /// Implements the listen callback pattern to receive messages.
        /// </summary>
        public void Start()
        {
            // The constructor only wires events; the receiver is started here.
            _receiver.Start();
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Clean up the object and unregister from events.
        /// </summary>
        public void Dispose()
        {
            // Makes Dispose idempotent.
            if (_isDisposed)
            {
                return;
            }

            // Unhooks from the receiver and drops this object's own subscribers before the
            // receiver and sender are disposed.
            _receiver.DeserializationFailed -= OnDeserializationFailed;
            _receiver.MessageHandlerThrewException -= OnHandlerThrewException;
            _receiver.ResolutionFailed -= OnResolutionFailed;

            DeserializationFailed = null;
            MessageHandlerThrewException = null;
            ResolutionFailed = null;

            _receiver.Dispose();
            _sender.Dispose();

            _isDisposed = true;
        }

        #endregion

        #region IReceiver implementation

        /// <inheritdoc />
        public void Register<TMessage>(Action<TMessage> handler) where TMessage : ISerializable
        {
            // The type and its Envelope wrapper go into the binder before the handler is added, so
            // the handler never waits on a type the binder does not know.
            RegisterType<TMessage>(_serializationBinder, true);
            _receiver.Register(handler);
        }

        /// <inheritdoc />
        public void Resolve(object item)
        {
            _receiver.Resolve(item);
        }

        /// <inheritdoc />
        public void Unregister<TMessage>(Action<TMessage> handler) where TMessage : ISerializable
        {
            // Only the handler is removed; the type stays registered with the binder.
            _receiver.Unregister(handler);
        }

        ///<inheritdoc/>
        public Task<TMessage> WaitFor<TMessage>(CancellationToken token, TimeSpan timeout) where TMessage : ISerializable
        {
            RegisterType<TMessage>(_serializationBinder, true);
            return _receiver.WaitFor<TMessage>(token, timeout);
        }

        #endregion

        #region ISender implementation

        /// <inheritdoc />
        public bool IsConnected
        {
            get
            {
                return _sender.IsConnected;
            }
        }

        ///<inheritdoc/>
        public Task Send<TMessage>(TMessage message, CancellationToken token, TimeSpan timeout) where TMessage : ISerializable
        {
            // The untagged send goes straight to the sender, with no envelope and no binder
            // registration.
            return _sender.Send(message, token, timeout);
        }

        #endregion

        #region TaggingResolver extensions

        /// <inheritdoc />
        public Tag GetNewTag()
        {
            return _tagFactory.GetNewTag();
        }

        /// <inheritdoc />
        public void Register<TMessage>(Action<TMessage, Tag> handler, Tag tag) where TMessage : ISerializable
        {
            // Same binder registration as the untagged Register, but the handler goes to the
            // tagging resolver keyed by the tag instead of the receiver.
            RegisterType<TMessage>(_serializationBinder, true);
            _resolver.Register(handler, tag);
        }

        /// <inheritdoc />
        public void Unregister<TMessage>(Action<TMessage, Tag> handler, Tag tag) where TMessage : ISerializable
        {
            _resolver.Unregister(handler, tag);
        }

        /// <inheritdoc />
        public async Task<TMessage> WaitFor<TMessage>(CancellationToken token, TimeSpan timeout, Tag tag) where TMessage : ISerializable
        {
            // Without a tag there is nothing to correlate, so the call falls back to the
            // receiver's untagged WaitFor.
            if (tag == null)
            {
                return await WaitFor<TMessage>(token, timeout).ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested();

            var tcs = new TaskCompletionSource<TMessage>();
            // A one-shot handler. TrySetResult means only the first matching message completes the
            // task, and later ones are ignored.
            Action<TMessage, Tag> handler = (TMessage msg, Tag _) => { tcs.TrySetResult(msg); };
            try
            {
                // This runs before the first await, so the handler is already registered when the
                // method returns its task. Send<TMessage, TResponse> relies on this to start
                // waiting before it sends.
                Register(handler, tag);
                // A cancellation after registration throws inside the try, so the finally block
                // still unregisters the handler.
                token.ThrowIfCancellationRequested();

                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The delay is tied to a linked source so that it can be cancelled once the
                    // message wins, without cancelling the caller's token.
                    var timeoutTask = Task.Delay(timeout, linkedCts.Token);
                    // Task.Delay also completes when the caller's token is cancelled, so both a
                    // timeout and a cancellation end with the delay task as the winner.
                    if ((await Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false)).Equals(timeoutTask))
                    {
                        // Splits the two cases. For example, with a 5 s timeout, no message and no
                        // cancellation, the delay wins after 5 s and the task faults with
                        // TimeoutException; if the caller cancels at 2 s, the task is cancelled
                        // instead.
                        if (token.IsCancellationRequested)
                        {
                            tcs.TrySetCanceled();
                        }
                        else
                        {
                            tcs.TrySetException(new TimeoutException());
                        }
                    }
                    // Stops the pending delay timer when the message arrived first.
                    linkedCts.Cancel();

                    // If a message arrives between the delay winning and the TrySet calls, those
                    // calls do nothing and the message is returned.
                    return await tcs.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                // Always removes the one-shot handler, whether the wait succeeded, timed out, was
                // cancelled or threw.
                Unregister(handler, tag);
            }
        }

        /// <inheritdoc />
        public Task Send<TMessage>(TMessage message, CancellationToken token, TimeSpan timeout, Tag tag) where TMessage : ISerializable
        {
            token.ThrowIfCancellationRequested();
            // Registers both TMessage and Envelope<TMessage>, because the envelope is what goes
            // over the wire.
            RegisterType<TMessage>(_serializationBinder, true);
            var env = new Envelope<TMessage>(message, _localIdCounter.Next(), tag);
            // Envelope<TMessage> picks the three-argument Send, so the envelope goes to the sender
            // like any untagged message.
            return Send(env, token, timeout);
        }

        /// <inheritdoc />
        public async Task<TResponse> Send<TMessage, TResponse>(TMessage message, CancellationToken token,
            TimeSpan timeout, Tag tag = null) where TMessage : ISerializable
            where TResponse : ISerializable
        {
            token.ThrowIfCancellationRequested();
            // Only the response type is registered here; the request type is registered by the
            // tagged Send it calls.
            RegisterType<TResponse>(_serializationBinder, true);
            using (var to = new Deadline(timeout))
            {
                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // The wait is started before the send. For a tagged call its handler is
                    // already registered, so a fast reply cannot be missed. Both calls take their
                    // timeout from the same Deadline's Remaining.
                    var responseTask = WaitFor<TResponse>(linkedCts.Token, to.Remaining, tag);
                    try
                    {
                        await Send(message, token, to.Remaining, tag).ConfigureAwait(false);
                        // A cancellation that arrives after the send still aborts the wait.
                        token.ThrowIfCancellationRequested();
                        return await responseTask.ConfigureAwait(false);
                    }
                    finally
                    {
                        // Cancels the linked token given to the wait, which ends a wait still
                        // pending after a failed send or a cancellation.
                        linkedCts.Cancel();
                    }
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called when the IReceiver can no longer understand deserialization data.
        /// Raises the <see cref="DeserializationFailed" /> event.
        /// </summary>
        /// <param name="sender">The Sender.</param>
        /// <param name="data">The serialized data.</param>
        protected void OnDeserializationFailed(object sender, string data)
        {
            DeserializationFailed?.Invoke(this, data);
        }

        /// <summary>
        /// Called when [handler threw exception].
        /// </summary>
        /// <param name="sender">The Sender.</param>
        /// <param name="exception">The exception.</param>
        protected void OnHandlerThrewException(object sender, Exception exception)
        {
            MessageHandlerThrewException?.Invoke(this, exception);
        }

        /// <summary>
        /// Called when [resolution failed].
        /// Resolves envelopes through the tagging resolver; otherwise logs a warning
        /// and raises the <see cref="ResolutionFailed" /> event.
        /// </summary>
        /// <param name="sender">The Sender.</param>
        /// <param name="item">The item.</param>
        protected void OnResolutionFailed(object sender, object item)
        {
            // Envelopes are not failures yet; they are unpacked and dispatched. Only items that
            // are not envelopes are logged and reported.
            if (item is IEnvelope envelope)
            {
                ResolveEnvelope(_resolver, envelope);
            }
            else
            {
                _logger?.Log(AlertLevels.Warning, $"{nameof(Communicator)}: Resolution failed for {item}");
                ResolutionFailed?.Invoke(this, item);
            }
        }

        /// <summary>
        /// Registers a type with the specified binder.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="binder">The binder.</param>
        /// <param name="includeEnvelopeType">if set to <c>true</c> [include envelope type].</param>
        /// <exception cref="ArgumentNullException">binder.</exception>
        /// <exception cref="NotSupportedException">The envelope type could not be registered.</exception>
        protected void RegisterType<T>(IKnownTypesSerializationBinder binder, bool includeEnvelopeType = false) where T : ISerializable
        {
            // The type is added to the binder first, and its Envelope<T> wrapper only when asked.
            // Example: RegisterType<Ping>(binder, true) adds Ping and Envelope<Ping>.
            if (binder == null)
            {
                throw new ArgumentNullException(nameof(binder));
            }
            Type messageType = typeof(T);
            // Returns early once the type is known, so the envelope branch is skipped for it on
            // later calls too.
            if (binder.IsRegistered(messageType))
            {
                return;
            }

            binder.Register(messageType, true);

            if (includeEnvelopeType)
            {
                try
                {
                    // A type that is already an Envelope<> is not wrapped again, so
                    // Envelope<Envelope<X>> is never registered.
                    if (!messageType.IsGenericType || messageType.GetGenericTypeDefinition() != typeof(Envelope<>))
                    {
                        binder.Register(typeof(Envelope<T>), true);
                    }
                }
                catch (NotSupportedException ex)
                {
                    // Logs which message type failed and rethrows, so the caller's Register,
                    // WaitFor or Send fails with the NotSupportedException.
                    _logger?.Log(AlertLevels.Warning,
                        $"Could not properly register types needed for deserialization of type {messageType.FullName}: {ex}");
                    throw;
                }
            }
        }

        private void Resolve(ITaggingResolver resolver, object message, Tag tag)
        {
            if (resolver == null)
            {
                throw new ArgumentNullException(nameof(resolver));
            }
            // A null or empty handler list counts as a resolution failure. It is logged as an
            // error and reported through ResolutionFailed.
            var handlers = resolver.Resolve(message, tag);
            if (handlers == null || handlers.Count <= 0)
            {
                _logger?.Log(AlertLevels.Error,
                    $"{nameof(Communicator)} failed to resolve message from envelope: {message}");
                ResolutionFailed?.Invoke(this, message);
                return;
            }
            foreach (var handler in handlers)
            {
                try
                {
                    // Each handler gets a tag chained from the incoming one rather than the
                    // incoming tag itself.
                    handler?.Invoke(message, _tagFactory.ChainTo(tag));
                }
                catch (Exception ex)
                {
                    // Exceptions are caught per handler, so one failing handler does not stop the
                    // rest; each failure is logged and raised as MessageHandlerThrewException.
                    _logger?.Log(AlertLevels.SystemError,
                        $"{nameof(Communicator)} encountered error while executing handler: {_exFormatter.FormatDebug(ex)}");
                    MessageHandlerThrewException?.Invoke(this, ex);
                }
            }
        }

        private void ResolveEnvelope(ITaggingResolver resolver, IEnvelope envelope)
        {
            if (resolver == null)
            {
                throw new ArgumentNullException(nameof(resolver));
            }
            if (envelope == null)
            {
                throw new ArgumentNullException(nameof(envelope));
            }
            var msg = envelope.Message;
            var tag = envelope.Tag;
            // An envelope with no tag holds a plain message, which goes back to the receiver's
            // Resolve. A tagged one goes to the handlers registered for that tag.
            if (tag == null)
            {
                Resolve(msg);
            }
            else
            {
                Resolve(resolver, msg, tag);
            }
        }

        #endregion
    }
}
