using System;
using System.Threading.Tasks;
using Log;
using JaltaVan.Messaging;
using JaltaVan.Messaging.Json;
using JaltaVan.Messaging.Messages;
using Catel.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Internal;
using WelleRo.Threading;
using WelleRo.Utilities.Exceptions;

namespace JaltaVan.Channels.Pipes
{
    /// <summary>
    /// Reads newline-delimited JSON messages from a pipe and hands each one to the handlers
    /// registered for its type.
    /// </summary>
    public class PipeReceiver : IReceiver, IDisposable
    {
        private readonly ILogger                _logger;
        private readonly IResolver              _resolver;
        private readonly IKnownTypesSerializationBinder _serializationBinder;
        private readonly ExceptionFormatter     _exFormatter;
        private readonly AsyncLock              _lock;
        private readonly JsonSerializerSettings _jsonSerializerSettings;
        private readonly StreamReader           _reader;
        private readonly SingletonTask          _receiveTask;
        private bool                            _isDisposed;

        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Raised when a message fails to deserialize.  The string parameter represents the
        /// message received.
        /// </summary>
        public event EventHandler<string> DeserializationFailed;

        /// <summary>
        /// Raised when the registered message handler throws an <see cref="Exception"/>. The
        /// <see cref="Exception"/> parameter represents the specific Exception that was thrown.
        /// </summary>
        public event EventHandler<Exception> MessageHandlerThrewException;

        /// <summary>
        /// Raised when a received message fails to resolve to a local handler.  The object
        /// parameter represents the message that was received.
        /// </summary>
        public event EventHandler<object> ResolutionFailed;

        internal PipeReceiver(PipeStream pipe, IResolver resolver, IKnownTypesSerializationBinder serializationBinder, ILogger logger = null)
        {
            if (pipe == null)
                throw new ArgumentNullException(nameof(pipe));

            if (!IsPipeValid(pipe))
                throw new ArgumentException("Pipe must be connected, asynchronous, and capable of reading", nameof(pipe));

            _logger                     = logger;
            _exFormatter                = new ExceptionFormatter();
            _lock                       = new AsyncLock();
            _resolver                   = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _serializationBinder        = serializationBinder ?? throw new ArgumentNullException(nameof(serializationBinder));
            // With TypeNameHandling.Objects every line carries its type name, and that name is
            // resolved through the given binder.
            _jsonSerializerSettings     = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Objects,
                SerializationBinder = serializationBinder
            };
            _reader                     = new StreamReader(pipe);
            _receiveTask                = new SingletonTask(ReceiveAsync);
        }
        
        /// <summary>
        /// Disposes of the underlying stream.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose returns here and does nothing.
            if (_isDisposed)
                return;

            // Stop only clears IsRunning, and the loop sees it after its current read returns.
            Stop();

            // The events are cleared before the reader goes, so tasks still in flight raise
            // nothing afterwards.
            DeserializationFailed = null;
            MessageHandlerThrewException = null;
            ResolutionFailed = null;

            try
            {
                _reader.Dispose();
            }
            catch (ObjectDisposedException ex)
            {
                _logger?.LogCritical($"{nameof(PipeReceiver)} encountered error while disposing underlying stream: {ex}");
            }

            _isDisposed = true;
        }

        /// <summary>
        /// Registers a message handler for the specified type.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to register.</typeparam>
        /// <param name="handler">The message handler to invoke upon receipt of TMessage.</param>
        public void Register<TMessage>(Action<TMessage> handler) where TMessage : ISerializable
        {
            // The type goes to the binder before the handler is added, so a message of that type
            // can deserialize as soon as its handler exists.
            _serializationBinder.Register(typeof(TMessage), true);
            _resolver.Register(handler);
        }

        /// <summary>
        /// Resolves the given message to its registered message handler.
        /// </summary>
        /// <param name="item">The message to resolve</param>
        public void Resolve(object item)
        {
            if (item == null)
            {
                _logger?.LogWarning("Dropping null message received.");
                return;
            }

            var actions = _resolver.Resolve(item);

            if (actions != null && actions.Count > 0)
            {
                // A throwing handler does not stop the rest. Each exception is raised on its own.
                foreach (var action in actions)
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        MessageHandlerThrewException?.Invoke(this, ex);
                    }
                }
            }
            else
            {
                // Raised when no handler is registered for the message's type.
                ResolutionFailed?.Invoke(this, item);
            }
        }

        /// <summary>
        /// Unregisters a message handler for the specified type.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to unregister.</typeparam>
        /// <param name="handler">The message handler to unregister.</param>
        public void Unregister<TMessage>(Action<TMessage> handler) where TMessage : ISerializable
        {
            _resolver.Unregister(handler);
        }

        /// <summary>
        /// Waits (up to timeout) for a message of the given type to arrive.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to wait for.</typeparam>
        /// <param name="token">Optional cancel-pending-task token.</param>
        /// <param name="timeout">The amount of time to wait for.</param>
        /// <returns>If the message arrives on time, a task that resolves to that message type. Otherwise, throws
        /// <see cref="TimeoutException"/>.</returns>
        public async Task<TMessage> WaitFor<TMessage>(System.Threading.CancellationToken token, TimeSpan timeout) where TMessage : ISerializable
        {
            token.ThrowIfCancellationRequested();

            var tcs = new TaskCompletionSource<TMessage>();

            // TrySetResult means that only the first matching message counts and later ones are
            // ignored.
            Action<TMessage> handler = msg => tcs.TrySetResult(msg);

            try
            {
                // The handler is registered before the delay starts, so a message that arrives at
                // once is not missed.
                Register(handler);

                token.ThrowIfCancellationRequested();

                var timeoutTask = Task.Delay(timeout, token);

                var result = await Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false);
                // When the token is cancelled, Task.Delay completes first, and that path ends as
                // cancelled rather than timed out.
                if (Equals(result, timeoutTask))
                {
                    if (!token.IsCancellationRequested)
                    {
                        tcs.TrySetException(new TimeoutException());
                    }
                    else
                    {
                        tcs.TrySetCanceled();
                    }
                }

                // This returns the message, or throws TimeoutException or TaskCanceledException.
                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                // The handler is unregistered on every exit path, so waits that ended leave no
                // handlers behind.
                Unregister(handler);
            }
        }

        /// <summary>
        /// Start receive task.
        /// </summary>
        public void Start()
        {
            // IsRunning is set before the task runs, because the loop checks it right away.
            IsRunning = true;
            _receiveTask.Execute();
        }

        private void Stop()
        {
            IsRunning = false;
        }

        private bool TryDeserialize(string data, out object item)
        {
            try
            {
                // Null or empty lines return false without raising DeserializationFailed.
                if (!string.IsNullOrEmpty(data))
                {
                    item = JsonConvert.DeserializeObject(data, _jsonSerializerSettings);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning($"{nameof(PipeReceiver)} encountered an error while deserializing received message: " + ex.Message +
                                    " " + _exFormatter.FormatDebug(ex));
                DeserializationFailed?.Invoke(this, data);
            }

            item = null;
            return false;
        }

        private bool IsPipeValid(PipeStream pipe)
        {
            return pipe != null && pipe.CanRead && pipe.IsAsync && pipe.IsConnected;
        }

        private async Task ReceiveAsync()
        {
            _logger?.LogCritical($"{nameof(PipeReceiver)}.{nameof(ReceiveAsync)} is live");
            try
            {
                var task_num = 0;
                while (IsRunning)
                {
                    string line;
                    // The lock keeps reads on the shared reader one at a time.
                    using (await _lock.LockAsync().ConfigureAwait(false))
                    {
                        line = await _reader.ReadLineAsync().ConfigureAwait(false);
                    }

                    // ReadLineAsync returns null at end of stream.
                    if (line == null)
                    {
                        // if eof and we're not running, quit this task
                        if (_reader.EndOfStream)
                        {
                            // Stopping here ends the loop once the other end has closed the pipe.
                            Stop();
                        }
                        else
                        {
                            // if we've failed to read a line (but its not eof), increase the delay to read again
                            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
                        }

                        continue;
                    }

                    // Ping and Pong envelopes are left out of this log line.
                    if (!line.Contains("JaltaVan.Messaging.Internal.Envelope`1[JaltaVan.Messaging.Messages.Pong]")
                        && !line.Contains("JaltaVan.Messaging.Internal.Envelope`1[JaltaVan.Messaging.Messages.Ping]"))
                    {
                        _logger?.LogCritical($"{nameof(PipeReceiver)} received new message: " + line);
                    }
                    
                    // The counter only tags log lines so that work for one line can be traced.
                    HandleReceivedLine(line, task_num++);
                }
            }
            catch (OperationCanceledException)
            {
                _logger?.LogInfo($"{nameof(PipeReceiver)}'s Receive task canceled.");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning($"{nameof(PipeReceiver)} encountered unexpected error while receiving messages: " + ex.Message +
                                    " " + _exFormatter.FormatDebug(ex));
            }
            finally
            {
                // IsRunning is false after any exit, including errors.
                Stop();
            }
        }

        private void HandleReceivedLine(
            string line,
            int taskNumber)
        {
            _logger?.LogCritical($"{nameof(PipeReceiver)} {taskNumber} starting task for {line}");
            // Each line gets its own task, so messages may be handled concurrently and out of
            // arrival order. Handlers must tolerate both.
            Task.Run(() => // task per deserialize/resolve step
                {
                    try
                    {
                        if (TryDeserialize(line, out object item))
                        {
                            _logger?.LogCritical($"{nameof(PipeReceiver)} {taskNumber} deserialized object ({item.GetType().FullName}): {item}");
                            Resolve(item);
                        }
                        else
                        {
                            _logger?.LogCritical($"{nameof(PipeReceiver)} {taskNumber} failed to deserialized object");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogCritical($"{nameof(PipeReceiver)} {taskNumber} error in deserialize/resolve: {ex}");
                    }
                });
        }
    }
}
