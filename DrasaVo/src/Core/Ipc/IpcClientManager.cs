/*
 * Keeps an IPC client on the configured pipe connected. StartIpc runs InnerStartIpc through
 * _startTask, which subscribes to the inner client's ConnectionLost and IpcIoError events and
 * awaits its Start. When either event fires while the inner client is not connected, RestartIpc
 * runs InnerRestartIpc through _restartTask. That method stops the client unless a start is in
 * progress, then calls StartIpc again. A start that throws stops the client and raises
 * FailedToConnect, and the inner client's Connected event is passed on as this class's Connected.
 * StopIpc and Dispose unsubscribe the two failure handlers before stopping or disposing the inner
 * client.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Log;
using WelleRo.Threading;
using WelleRo.Utilities;

namespace DrasaVo.Core.Ipc
{
    public class IpcClientManager : IDisposable
    {
        private const int MaxConnectRetries = 2;

        /// <summary>
        /// Passed to the inner client as its per-attempt connect timeout, so a single Start waits
        /// this long before failing.
        /// </summary>
        private readonly TimeSpan _connectAttemptTimeout = TimeSpan.FromSeconds(5);

        private readonly object _syncObject = new object();
        /// <summary>
        /// The wrapped client that does the pipe work. This class only layers start, restart and
        /// failure reporting over it.
        /// </summary>
        private readonly IPC.IpcClientManager _ipcClientManager;
        /// <summary>
        /// Restarts and starts each go through their own SingletonTask wrapper rather than calling
        /// the inner methods directly.
        /// </summary>
        private readonly SingletonTask<bool> _restartTask;
        private readonly SingletonTask<bool> _startTask;

        private bool _isDisposed;

        /// <summary>
        /// Raised only from InnerStartIpc's catch block, after the inner client has been stopped.
        /// </summary>
        public event Action FailedToConnect;
        public event Action Connected;

        // This is used for unit test support only
        public ManualResetEvent ConnectedWaitEvent;


        private ILogger Logger => this.Resolve<ILogger>();

        public IpcClientManager()
        {
            this._ipcClientManager = new IPC.IpcClientManager(this._connectAttemptTimeout, IPC.IpcConnectionManager.ConfiguredPipeName);
            // Subscribed once for the object's lifetime, unlike the failure handlers, which are
            // added on each start and removed on stop.
            this._ipcClientManager.Connected += this.SignalConnected;

            this._restartTask = new SingletonTask<bool>(this.InnerRestartIpc);
            this._startTask = new SingletonTask<bool>(this.InnerStartIpc);
            // This is used for unit test support only
            this.ConnectedWaitEvent = new ManualResetEvent(false);
        }


        protected virtual void Dispose(bool disposing)
        {
            if (this._isDisposed)
            {
                return;
            }

            if (disposing)
            {
                // Dropping the subscribers first keeps any late failure from reaching listeners
                // once disposal begins.
                this.FailedToConnect = null;

                this._ipcClientManager.IpcIoError -= this.OnIpcIoError;
                this._ipcClientManager.ConnectionLost -= this.OnConnectionLost;

                // Disposed only on the first call, because _isDisposed makes any later call return
                // at once.
                this._ipcClientManager.Dispose();
            }

            this._isDisposed = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <returns>True if the task succeeded</returns>
        public async Task<bool> StartIpc()
        {
            // Checks IsRunning here, while InnerStartIpc checks IsConnected, so a client that is
            // running but not yet connected returns true without a new start.
            if (this._ipcClientManager.IsRunning)
            {
                this.Logger.Log(AlertLevels.WARN, "Ignoring IPC-start request while already connected");
                return true;
            }

            // we can start and restart here, and that is fine for now
            return await this._startTask.Execute();
        }

        public void StopIpc()
        {
            try
            {
                this.Logger.Log(AlertLevels.WARN, "Stopping IPC");

                // Allow code to wait for connection only when there is a connection
                this.ConnectedWaitEvent.Reset();

                // Unsubscribing before Stop means a ConnectionLost or IpcIoError raised by the
                // stop itself does not trigger a restart.
                this._ipcClientManager.ConnectionLost -= this.OnConnectionLost;
                this._ipcClientManager.IpcIoError -= this.OnIpcIoError;
                this._ipcClientManager.Stop();
            }
            catch (Exception ex)
            {
                // Shutdown errors are logged and swallowed, so InnerRestartIpc always goes on to
                // StartIpc.
                this.Logger.Log(AlertLevels.WARN, $"Ignoring error while shutting down IPC: {ex}");
            }
        }

        private Task<bool> InnerRestartIpc()
        {
            this.Logger.Log(AlertLevels.WARN, "Restarting IPC");

            // Skipping the stop while a start is in flight keeps that start's handlers and
            // connection attempt intact. StartIpc then goes through the same _startTask.
            if (!this._startTask.IsRunning)
            {
                // if we're not currently starting, we need to fully stop/start
                this.StopIpc();
            }

            return this.StartIpc();
        }

        private async Task<bool> InnerStartIpc()
        {
            // Added before the connection checks, so the handlers are attached even when the
            // method returns early as already connected.
            this._ipcClientManager.ConnectionLost += this.OnConnectionLost;
            this._ipcClientManager.IpcIoError += this.OnIpcIoError;

            if (this._ipcClientManager.IsConnected)
            {
                this.Logger.Log(AlertLevels.INFO, "IPC already connected");
                return true;
            }

            try
            {
                if (this._ipcClientManager.IsConnected)
                {
                    this.Logger.Log(AlertLevels.INFO, "IPC already running");
                    return true;
                }
                else
                {
                    this.Logger.Log(AlertLevels.INFO, "Attempting to start IPC");
                    // ConfigureAwait(false) lets the rest of the method, including
                    // ConnectedWaitEvent.Set, run off the caller's context.
                    await this._ipcClientManager.Start().ConfigureAwait(false);
                    this.Logger.Log(AlertLevels.INFO, "Successfully started IPC");
                    // This is used for unit test support only
                    this.ConnectedWaitEvent.Set();
                    return true;
                }
            }
            catch (Exception e)
            {
                this.Logger.Log(AlertLevels.WARN, $"Unexpected exception while trying to start IPC: {e}");
                // Stopping before raising FailedToConnect leaves the client idle while listeners
                // such as ServiceRepairManager run their repair flow and call StartIpc again.
                this._ipcClientManager.Stop();
                this.FailedToConnect?.Invoke();
                return false;
            }
        }

        private void OnConnectionLost()
        {
            this.RestartIpcIfDisconnected();
        }

        private void OnIpcIoError(IOException ioEx)
        {
            this.RestartIpcIfDisconnected();
        }

        private Task<bool> RestartIpc()
        {
            return this._restartTask.Execute();
        }

        /// <summary>
        /// Shared by both failure handlers. A connection lost and an I/O error both lead to the
        /// same restart path.
        /// </summary>
        private void RestartIpcIfDisconnected()
        {
            // if we're connected, we already restarted
            if (this._ipcClientManager.IsConnected)
            {
                this.Logger.Log(AlertLevels.INFO, "IpcClientManager ignoring restart request while connected");
                return;
            }

            // The returned task is not awaited, so the event handler returns at once and the
            // restart runs on its own.
            this.RestartIpc();
        }

        // Invoke the Connected event; called whenever we receive the connected event from our IPC client factory.
        private void SignalConnected()
        {
            Connected?.Invoke();
        }
    }
}
