/*
 * Remembers the last state message for each state id and sends every remembered one again whenever
 * the IPC manager raises Connected. SendStateAsync records a message first and sends it at once
 * only while connected. Failed sends are logged, not thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using JaltaVan.Messaging.Messages;
using Log;
using WelleRo.Utilities;

namespace IPC
{
    /// <summary>
    /// Sends state messages to the other end and keeps the latest of each state, to send them all
    /// again whenever the other end connects.
    /// </summary>
    public class IpcStateManager : IIpcStateManager
    {
        private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(15);

        private readonly IIpcManager _ipcManager;
        /// <summary>
        /// Keyed by StateId, so a newer message with the same id replaces the older one.
        /// </summary>
        private readonly ConcurrentDictionary<string, StateMessage> _states = new ConcurrentDictionary<string, StateMessage>();

        public IpcStateManager(IIpcManager ipcManager)
        {
            _ipcManager = ipcManager ?? throw new ArgumentNullException(nameof(ipcManager));
            _ipcManager.Connected += () =>
            {
                foreach (var state in _states.Values)
                {
                    // Not awaited, so each send runs on its own and logs its own failure.
                    SendAsync(state);
                }
            };
        }

        public Task SendStateAsync(StateMessage msg)
        {
            _states[msg.StateId] = msg;
            // While disconnected the message is only stored, and the Connected handler sends it
            // later.
            return _ipcManager.IsConnected ? SendAsync(msg) : Task.CompletedTask;
        }

        private async Task SendAsync(StateMessage msg)
        {
            try
            {
                await _ipcManager.Communicator.Send(msg, CancellationToken.None, SendTimeout).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Warning, $"{nameof(IpcStateManager)} could not send {msg.StateId}: {ex.Message}");
            }
        }
    }
}
