using System.Threading;

namespace IPC
{
    /// <summary>
    /// The service's end of the pipe: serves <see cref="IpcConnectionManager.PipeName"/> and binds
    /// the interface that connects to the registered communicator, one at a time.
    /// </summary>
    public class IpcServerManager : IpcConnectionManager
    {
        public IpcServerManager(string pipeName = PipeName)
            : base(pipeName)
        {
        }

        public void Start()
        {
            Run(null, token => PipeFactory.ConnectToClient(Timeout.InfiniteTimeSpan, token));
        }
    }
}
