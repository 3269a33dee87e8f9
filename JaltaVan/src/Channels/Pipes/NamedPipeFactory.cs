using JaltaVan.Messaging;
using JaltaVan.Messaging.Json;
using Log;
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;

namespace JaltaVan.Channels.Pipes
{
    /// <summary>
    /// Implements basic <see cref="ICommunicatorFactory"/> and <see cref="ICommunicator"/>
    /// functionality using named pipes. Binds shared members between a connector (client) and
    /// listening (server) factory implementations that can be created by this factory.
    /// </summary>
    public class NamedPipeFactory : ICommunicatorFactory
    {
        protected const string DefaultServerName               = ".";
        protected const int    DefaultBufferSize               = 32768; // 32kB
        // Message mode where the system has it; the protocol is line-based, so byte mode serves
        // where it does not (Mono on Linux).
        protected static readonly PipeTransmissionMode TransmissionMode = Environment.OSVersion.Platform == PlatformID.Win32NT ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte;
        protected readonly      string                _pipeName;
        protected readonly      PipeSecurity          _pipeSecurity;
        protected readonly      ILogger               _logger;
        protected readonly      ITaggingResolver      _resolver;
        protected readonly      IKnownTypesSerializationBinder _serializationBinder;
        protected readonly      ITagFactory           _tagFactory;

        /// <summary>
        /// <para>Instantiates a pipe communicator factory with the given name. Optional
        /// arguments include a <see cref="PipeSecurity"/> to allow a pipe to be accessed
        /// by users other than the process owner, as well as a <see cref="ILogger"/> for debug.</para>
        /// 
        /// <para>Call <see cref="ConnectToClient(TimeSpan, CancellationToken)"/> on your factory
        /// to block your thread until a client connects.</para>
        /// 
        /// <para>Alternatively, call <see cref="ConnectToServer(TimeSpan, CancellationToken)"/>
        /// to connect to a server grabbed from another factory.</para>
        /// 
        /// </summary>
        /// <param name="pipeName">The name of the pipe to connect to.</param>
        /// <param name="pipeSecurity">(optional) The pipe security constraints.</param>
        /// <param name="logger">(optional) a Log.ILogger instance to use for this class's internal logging.</param>
        /// <param name="resolver">(optional) Internal resolver for incoming messages.</param>
        /// <param name="tagFactory">(optional) Tag factory for incoming/outgoing messages.</param>
        public NamedPipeFactory(string pipeName, 
            PipeSecurity pipeSecurity = null,
            ILogger logger = null,
            ITaggingResolver resolver = null,
            IKnownTypesSerializationBinder serializationBinder = null,
            ITagFactory tagFactory = null)
        {
            if (pipeName == null)
                throw new ArgumentNullException(nameof(pipeName));

            if (string.IsNullOrEmpty(pipeName))
                throw new ArgumentException($"{nameof(pipeName)} must not be empty", nameof(pipeName));

            if (pipeName.Contains(":"))
                throw new ArgumentException($"{nameof(pipeName)} must not contain the colon character", nameof(pipeName));

            if (Equals(pipeName, "anonymous"))
                throw new ArgumentException($"{nameof(pipeName)} must not be 'anonymous'", nameof(pipeName));

            _pipeName                       = pipeName;
            _pipeSecurity                   = pipeSecurity;
            _logger                         = logger;
            _resolver                       = resolver;
            _serializationBinder            = serializationBinder;
            _tagFactory                     = tagFactory;
        }


        /// <summary>
        /// Factory method for creating <see cref="Communicator"/> instance asynchronously.  This
        /// call resolves either with a ICommunicator instance, or times out.
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="token"></param>
        /// <returns>Task&lt;ICommunicator&gt;</returns>
        /// <exception cref="TimeoutException">
        /// If no client connects within <paramref name="timeout"/>.</exception>
        public async Task<ICommunicator> ConnectToClient(TimeSpan timeout, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            if (timeout < TimeSpan.Zero && !Equals(timeout, Timeout.InfiniteTimeSpan))
                throw new TimeoutException("ConnectToClient called with negative timeout");

            CancellationTokenSource timeoutCts      = null;
            CancellationTokenRegistration?
                                    timeoutRegistration         = null;
            CancellationTokenRegistration?
                                    cancellationRegistration    = null;

            var server = GetNewServerPipe(_pipeName, _pipeSecurity);
            var tcs = new TaskCompletionSource<object>();

            try
            {
                if (!Equals(timeout, Timeout.InfiniteTimeSpan))
                {
                    timeoutCts = new CancellationTokenSource(timeout);
                    timeoutRegistration = timeoutCts.Token.Register(
                        () => tcs.TrySetException(
                            new TimeoutException("ConnectToClient did not receive a client connection within the given timeout")));
                }

                if (token.CanBeCanceled)
                {
                    token.ThrowIfCancellationRequested();
                    cancellationRegistration = token.Register(() => tcs.TrySetCanceled());
                }

                Task.Factory
                    .FromAsync(new Func<AsyncCallback, object, IAsyncResult>(server.BeginWaitForConnection),
                        new Action<IAsyncResult>(server.EndWaitForConnection), null)
                    .ContinueWith(t =>
                        {
                            if (t != null && t.Status == TaskStatus.RanToCompletion)
                                tcs.TrySetResult(null);
                            else if (t != null && t.IsFaulted)
                                tcs.TrySetException(t.Exception.InnerExceptions);
                        });

                await tcs.Task.ConfigureAwait(false);

                var serializationBinder = _serializationBinder ?? new KnownTypesSerializationBinder();
                var resolver = _resolver ?? new Resolver();
                var tagFactory = _tagFactory ?? new TagFactory();

                var receiver = new PipeReceiver(server, resolver, serializationBinder, _logger);
                ISender sender = new PipeSender(server, serializationBinder, _logger);
                
                return new Communicator(receiver, sender, resolver, serializationBinder, tagFactory, _logger);
            }
            catch (Exception)
            {
                try
                {
                    server.Dispose();
                }
                catch (ObjectDisposedException) { }

                throw;
            }
            finally
            {
                if (cancellationRegistration != null)
                    cancellationRegistration.Value.Dispose();
                if (timeoutRegistration != null)
                    timeoutRegistration.Value.Dispose();
                timeoutCts?.Dispose();
            }
        }

        /// <summary>
        /// Factory method for creating <see cref="Communicator"/> instance asynchronously.  This
        /// call resolves either with a ICommunicator instance, or times out.
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="token"></param>
        /// <returns>Task&lt;ICommunicator&gt;</returns>
        /// <exception cref="TimeoutException">If the server times out while connecting.</exception>
        public async Task<ICommunicator> ConnectToServer(TimeSpan timeout, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            if (timeout < TimeSpan.Zero && !Equals(timeout, Timeout.InfiniteTimeSpan))
                throw new TimeoutException("ConnectToServer called with negative timeout");

            CancellationTokenRegistration?  cancellationRegistration    = null;

            var client = GetNewClientPipe(_pipeName);

            try
            {
                var tcs = new TaskCompletionSource<object>();

                if (token.CanBeCanceled)
                {
                    token.ThrowIfCancellationRequested();
                    cancellationRegistration = token.Register(() => tcs.TrySetCanceled());
                }

                // launch the new thread to block this thread forever...
                var thread = new Thread(() =>
                {
                    try
                    {
                        token.ThrowIfCancellationRequested();

                        client.Connect((int)timeout.TotalMilliseconds);
                        tcs.TrySetResult(null);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                });

                thread.Start();
                
                await tcs.Task.ConfigureAwait(false);

                client.ReadMode = TransmissionMode;

                var serializationBinder = _serializationBinder ?? new KnownTypesSerializationBinder();
                var resolver = _resolver ?? new Resolver();
                var tagFactory = _tagFactory ?? new TagFactory();

                ISender sender = new PipeSender(client, serializationBinder, _logger);
                return new Communicator(new PipeReceiver(client, resolver, serializationBinder, _logger), sender, resolver, serializationBinder, tagFactory, _logger);
            }
            catch (Exception)
            {
                try
                {
                    client.Dispose();
                }
                catch (ObjectDisposedException) { }

                throw;
            }
            finally
            {
                if (cancellationRegistration != null)
                    cancellationRegistration.Value.Dispose();
            }
        }

        protected NamedPipeClientStream GetNewClientPipe(string name)
        {
            return new NamedPipeClientStream(
                DefaultServerName,
                name,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
        }

        protected NamedPipeServerStream GetNewServerPipe(string name, PipeSecurity pipeSecurity)
        {
            return pipeSecurity == null
                ? new NamedPipeServerStream(
                    name,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    TransmissionMode,
                    PipeOptions.Asynchronous,
                    DefaultBufferSize,
                    DefaultBufferSize)
                : new NamedPipeServerStream(
                    name,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    TransmissionMode,
                    PipeOptions.Asynchronous,
                    DefaultBufferSize,
                    DefaultBufferSize,
                    pipeSecurity);
        }
    }
}
