using System;
using System.Threading.Tasks;

namespace IPC
{
    /// <summary>
    /// The interface's end of the pipe: connects to the service's pipe, and again whenever the
    /// connection is lost, until stopped.
    /// </summary>
    public class IpcClientManager : IpcConnectionManager
    {
        private readonly TimeSpan _connectAttemptTimeout;

        public IpcClientManager(TimeSpan connectAttemptTimeout, string pipeName = PipeName)
            : base(pipeName)
        {
            _connectAttemptTimeout = connectAttemptTimeout;
        }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Completes once connected; throws when the first attempt fails.
        /// </summary>
        public async Task Start()
        {
            var communicator = await PipeFactory.ConnectToServer(_connectAttemptTimeout, default).ConfigureAwait(false);
            Run(communicator, token => PipeFactory.ConnectToServer(_connectAttemptTimeout, token));
            IsRunning = true;
        }

        public override void Stop()
        {
            IsRunning = false;
            base.Stop();
        }
    }
}
