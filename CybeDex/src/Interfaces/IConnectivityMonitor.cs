using System;

namespace CybeDex.Interfaces
{
    /// <summary>
    /// Watches the network while a tunnel is up and raises LostConnectivity when it goes away.
    /// </summary>
    public interface IConnectivityMonitor : IDisposable
    {
        event EventHandler LostConnectivity;
        bool IsRunning { get; }
        void Start();
        void Stop();
    }
}
