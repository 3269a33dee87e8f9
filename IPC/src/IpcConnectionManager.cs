using System;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using JaltaVan.Channels;
using JaltaVan.Channels.Pipes;
using JaltaVan.Messaging;
using JaltaVan.Messaging.Messages;
using Log;
using WelleRo.Utilities;

namespace IPC
{
    /// <summary>
    /// One end of the pipe between the service and the interface: registers a
    /// <see cref="RebindingCommunicator"/> as the <see cref="ICommunicator"/> at once, binds each
    /// pipe connection to it, pings the other end every second and, when a ping fails, unbinds the
    /// connection (ConnectionLost) and connects again until stopped.
    /// </summary>
    public abstract class IpcConnectionManager : IIpcManager, IDisposable
    {
        /// <summary>
        /// The pipe that the service serves and the interface connects to.
        /// </summary>
        public const string PipeName = "velnelor_ipc";

        /// <summary>
        /// The setting (an environment variable, so a service that another program starts sees it
        /// too) that names the pipe of both ends in place of <see cref="PipeName"/>.
        /// </summary>
        public const string PipeNameVariable = "IPC_PIPE_NAME";

        /// <summary>
        /// The pipe that <see cref="PipeNameVariable"/> names, else <see cref="PipeName"/>.
        /// </summary>
        public static string ConfiguredPipeName
        {
            get
            {
                var pipeName = Environment.GetEnvironmentVariable(PipeNameVariable);
                return string.IsNullOrEmpty(pipeName) ? PipeName : pipeName;
            }
        }

        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(5);

        private readonly RebindingCommunicator _communicator;
        private CancellationTokenSource _cancellation;

        protected IpcConnectionManager(string pipeName)
        {
            PipeFactory = new NamedPipeFactory(pipeName);
            _communicator = new RebindingCommunicator(new TagFactory());
            _communicator.ConnectionLost += () => ConnectionLost?.Invoke();
            _communicator.IpcIoError += error => IpcIoError?.Invoke(error);
            // Each end pings the other; the pings need no answer.
            _communicator.Register<Ping>(_ => { });
            ServiceLocator.Default.RegisterInstance<ICommunicator>(_communicator);
        }

        public event Action Connected;

        public event Action ConnectionLost;

        /// <summary>
        /// An IO error of a message sent through <see cref="Communicator"/>.
        /// </summary>
        public event Action<System.IO.IOException> IpcIoError;

        public bool IsConnected => _communicator.IsConnected;

        public ICommunicator Communicator => _communicator;

        protected NamedPipeFactory PipeFactory { get; }

        protected ILogger Logger => this.ResolveOrDefault<ILogger>();

        /// <summary>
        /// Binds <paramref name="communicator"/> (when given) and keeps a connection bound until
        /// <see cref="Stop"/>, making each next one with <paramref name="connect"/>.
        /// </summary>
        protected void Run(ICommunicator communicator, Func<CancellationToken, Task<ICommunicator>> connect)
        {
            Stop();
            var cancellation = new CancellationTokenSource();
            _cancellation = cancellation;
            KeepConnectedAsync(communicator, connect, cancellation.Token);
        }

        public virtual void Stop()
        {
            _cancellation?.Cancel();
            _communicator.WrappedCommunicator = null;
        }

        public void Dispose()
        {
            Stop();
            _communicator.Dispose();
        }

        private async Task KeepConnectedAsync(ICommunicator communicator, Func<CancellationToken, Task<ICommunicator>> connect, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    communicator = communicator ?? await connect(token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    Logger?.Log(AlertLevels.Debug, $"{GetType().Name} could not connect: {ex.Message}");
                    await Task.Delay(PingInterval).ConfigureAwait(false);
                    continue;
                }

                if (token.IsCancellationRequested)
                {
                    communicator.Dispose();
                    return;
                }

                _communicator.WrappedCommunicator = communicator;
                Logger?.Log(AlertLevels.Info, $"{GetType().Name} connected");
                Connected?.Invoke();
                try
                {
                    while (true)
                    {
                        await Task.Delay(PingInterval, token).ConfigureAwait(false);
                        await communicator.Send(Ping.Instance, token, PingTimeout).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // A stop unbinds the connection itself.
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    Logger?.Log(AlertLevels.Warning, $"{GetType().Name} lost its connection: {ex.Message}");
                    communicator = null;
                    _communicator.WrappedCommunicator = null;
                }
            }
        }
    }
}
