using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Catel.Threading;
using WelleRo.Threading;
using Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace JaltaVan.Channels.Pipes
{
    /// <summary>
    ///     Sends serializable messages to other processes via a NamedPipe.
    /// </summary>
    public class PipeSender : ISender
    {
        /// <summary>
        /// Every member is assigned once in the constructor, so a sender stays bound to the one
        /// pipe it was built with.
        /// </summary>
        private readonly ILogger _logger;
        private readonly AsyncLock _lock;
        private readonly JsonSerializerSettings _jsonSerializerSettings;
        private readonly PipeStream _pipeStream;
        private readonly StreamWriter _writer;
        /// <summary>
        /// Set only by Dispose, which checks it first so a second call does nothing.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        ///     Builds a new sender around an established NamedPipe.
        /// </summary>
        /// <param name="pipe">The pipe to send messages to another process over.</param>
        /// <param name="serializationBinder">The allowed serialization binder.</param>
        /// <param name="logger">The optional logger.</param>
        /// <exception cref="ArgumentNullException">Throws when pipe is null.</exception>
        /// <exception cref="ArgumentException">
        ///     Throws if pipe is not Connected, Asynchronous, or capable of Writing by proper flags.
        /// </exception>
        internal PipeSender(PipeStream pipe, ISerializationBinder serializationBinder, ILogger logger = null)
        {
            if (pipe == null)
            {
                throw new ArgumentNullException(nameof(pipe));
            }

            // The binder limits which types TypeNameHandling.Objects may name in the JSON, so a
            // sender cannot be built without one.
            if (serializationBinder == null)
            {
                throw new ArgumentNullException(nameof(serializationBinder));
            }

            // The pipe is checked once here; a later disconnect shows up only through IsConnected
            // or a failed write.
            if (!IsPipeValid(pipe))
            {
                throw new ArgumentException(@"Pipe must be connected, asynchronous, and capable of writing", nameof(pipe));
            }

            _logger = logger;
            _pipeStream = pipe;
            _lock = new AsyncLock();
            // TypeNameHandling.Objects writes a type name into each object so the receiver can
            // rebuild the exact message type through its own binder.
            _jsonSerializerSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Objects,
                SerializationBinder = serializationBinder
            };
            // AutoFlush pushes each line to the pipe as it is written, so one message is one
            // complete line the other end can read at once.
            _writer = new StreamWriter(pipe)
            {
                AutoFlush = true
            };
        }

        /// <summary>
        ///     Whether we have a connection to another process to send messages to.
        /// </summary>
        public bool IsConnected => _pipeStream.IsConnected;

        /// <summary>
        ///     Sends an ISerializable message across a NamedPipes channel to another process.
        /// </summary>
        /// <typeparam name="TMessage">The Serializable type to send.</typeparam>
        /// <param name="message"></param>
        /// <param name="cancelToken"></param>
        /// <param name="timeout"></param>
        /// <returns>A task that completes when the message has been serialized and sent on the channel.</returns>
        public async Task Send<TMessage>(TMessage message, CancellationToken cancelToken, TimeSpan timeout)
            where TMessage : ISerializable
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException("PipeSender");
            }

            // Ping and Pong envelopes are kept out of the debug log, as they would otherwise flood
            // it.
            var isPing = message is Messaging.Internal.Envelope<Messaging.Messages.Pong>
                         || message is Messaging.Internal.Envelope<Messaging.Messages.Ping>;
            if (!isPing)
            {
                _logger?.Log(AlertLevels.Debug, $"{nameof(PipeSender)} sending new message: {message}");
            }
            cancelToken.ThrowIfCancellationRequested();
            // One deadline covers the lock wait and the write together, so a slow lock leaves less
            // time for the write.
            using (var time = new Deadline(timeout))
            {
                var jsonMsg = Serialize(message);
                if (!isPing)
                {
                    _logger?.Log(AlertLevels.Debug, "PipeSender serialized message: " + jsonMsg);
                }

                // The lock keeps two concurrent sends from interleaving their lines on the shared
                // writer.
                using (await LockAsync(_lock, cancelToken, timeout).ConfigureAwait(false))
                {
                    cancelToken.ThrowIfCancellationRequested();
                    // A lock obtained just as the deadline ran out still counts as a timeout, and
                    // nothing is written.
                    if (time.Remaining == TimeSpan.Zero)
                    {
                        throw new TimeoutException();
                    }

                    await _writer.WriteLineAsync(jsonMsg).ConfigureAwait(false);
                    cancelToken.ThrowIfCancellationRequested();
                    // This check comes after the line is already on the pipe, so a
                    // TimeoutException here does not mean the message was withheld.
                    if (time.Remaining == TimeSpan.Zero)
                    {
                        throw new TimeoutException();
                    }

                    await _writer.FlushAsync().ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        ///     Acquires the lock, giving up when the timeout elapses or the token is cancelled.
        /// </summary>
        private static async Task<IDisposable> LockAsync(AsyncLock asyncLock, CancellationToken token, TimeSpan timeout)
        {
            if (asyncLock == null)
            {
                throw new ArgumentNullException(nameof(asyncLock));
            }

            // A linked source lets this method cancel the pending lock request without cancelling
            // the caller's token.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                token = cts.Token;
                token.ThrowIfCancellationRequested();
                Task<IDisposable> lockTask = null;
                try
                {
                    // AsTask is needed so the lock request can be passed to WithTimeout and kept
                    // for cleanup if it fails.
                    lockTask = asyncLock.LockAsync(token).AsTask();
                    return await lockTask.WithTimeout(timeout,token);
                }
                catch (Exception)
                {
                    // If the wait gave up but the lock is granted later, the releaser is disposed
                    // here so the lock is never left held.
                    lockTask?.ContinueWith(t =>
                    {
                        if (t.Status == TaskStatus.RanToCompletion)
                        {
                            t.Result.Dispose();
                        }
                    });
                    throw;
                }
                finally
                {
                    // `using` causes an implicit call to Dispose, but we want to be explicit here since we are 
                    // cancelling a live cancellationtokensource.
                    cts.Cancel();
                }
            }
        }

        private bool IsPipeValid(PipeStream pipe)
        {
            // A null pipe also fails this check, though the constructor rejects null before
            // calling it.
            return (pipe != null && pipe.CanWrite && pipe.IsAsync && pipe.IsConnected);
        }

        private string Serialize(ISerializable data)
        {
            // A null message is rejected here rather than being serialized as a JSON null line.
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            return JsonConvert.SerializeObject(data, _jsonSerializerSettings);
        }

        #region IDisposable

        /// <summary>
        ///     Disposed the sender.
        /// </summary>
        public void Dispose()
        {
            // Disposing twice is allowed and does nothing the second time.
            if (_isDisposed)
            {
                return;
            }

            try
            {
                // Disposing the writer also closes the pipe, which the constructor received from
                // its caller.
                _writer.Dispose();
            }
            catch (ObjectDisposedException ode)
            {
                _logger?.Log(AlertLevels.Debug, $"{nameof(PipeSender)} encountered error while disposing underlying stream: {ode}");
            }

            // The flag is set even when disposal threw ObjectDisposedException, so Send fails from
            // then on.
            _isDisposed = true;
        }

        #endregion
    }
}
