/*
 * Holds the latest system alert reported over IPC. Alerts pushed by the other side and replies to
 * refresh requests both pass through HandleUpdateSystemAlertMessage, which stores the value,
 * completes initialization and broadcasts it. Refreshes run with a 15-second timeout when the IPC
 * channel connects, or on demand through TryRefreshSystemState.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Catel.IoC;
using Catel.Messaging;

using JaltaVan.Channels;
using WelleRo.Threading;
using WelleRo.Utilities;

using IPC.Messages.Alerts;

using Log;

using DrasaVo.Messages;

using CybeDex.Structs;

namespace DrasaVo.Core.Services
{
    public class SystemAlertService : ISystemAlertService, IInitializable
    {
        private SystemAlertInfo _systemState;
        private readonly Task _initializationTask;
        /// <summary>
        /// Wraps InnerTryRefreshSystemState; the parameterless TryRefreshSystemState goes through
        /// it with a one-minute timeout.
        /// </summary>
        private readonly SingletonTask<bool> _refreshSystemStateTask;
        private readonly TaskCompletionSource<object> _systemStateInitTcs;

        /// <summary>
        /// Resolved on every access, which is why each use is null-conditional.
        /// </summary>
        private ILogger Logger => ServiceLocator.Default.ResolveType<ILogger>();

        public SystemAlertService()
        {
            Logger?.Log(AlertLevels.Info, "System state service initialization...");

            this.Resolve<ICommunicator>().Register<UpdateSystemAlertIpcMessage>(HandleUpdateSystemAlertMessage);

            _systemState = new SystemAlertInfo();
            _refreshSystemStateTask = new SingletonTask<bool>(InnerTryRefreshSystemState);
            _systemStateInitTcs = new TaskCompletionSource<object>();
            // With a single task, WhenAll completes exactly when the first alert message has been
            // handled.
            _initializationTask = Task.WhenAll(_systemStateInitTcs.Task);

            IpcConnectedMessage.Register(this, msg => TryRefreshSystemState(TimeSpan.FromSeconds(15), CancellationToken.None));
        }

        public SystemAlertInfo SystemAlert
        {
            get => _systemState;

            private set
            {
                var newState = value;
                var prevState = _systemState;

                // An equal alert is neither stored nor logged.
                if (newState.Equals(prevState))
                {
                    return;
                }

                _systemState = newState;
                Logger?.Log(AlertLevels.Info, $"System state is set to {_systemState.Status}.");
            }
        }

        public Task Initialize()
        {
            return _initializationTask;
        }

        public Task<bool> TryRefreshSystemState()
        {
            return _refreshSystemStateTask.Execute();
        }

        public async Task<bool> TryRefreshSystemState(TimeSpan timeout, CancellationToken token)
        {
            try
            {
                var communicator = this.Resolve<ICommunicator>();
                var updateResponse = await communicator.Send<UpdateSystemAlertIpcMessage, UpdateSystemAlertIpcMessage>(UpdateSystemAlertIpcMessage.Request, token, timeout, communicator.GetNewTag()).ConfigureAwait(false);

                if (updateResponse.UpdateSucceeded)
                {
                    Logger?.Log(AlertLevels.Info, $"Successfuly updated system state. System state: {updateResponse.SystemAlert}");
                }
                else
                {
                    Logger?.Log(AlertLevels.Warn, "Something went wrong while updating system state. Unsuccessfull response from service.");
                }

                // Handled even when the update failed, so the response's alert is still stored and
                // broadcast and initialization still completes.
                HandleUpdateSystemAlertMessage(updateResponse);
                return updateResponse.UpdateSucceeded;
            }
            catch (TimeoutException)
            {
                Logger?.Log(AlertLevels.Error, "Refreshing system state timed out");
            }
            catch (Exception e)
            {
                Logger?.Log(AlertLevels.Error, $"Error while requesting updated of system state from service: {e}");
            }

            return false;
        }

        private Task<bool> InnerTryRefreshSystemState()
        {
            return TryRefreshSystemState(TimeSpan.FromMinutes(1), CancellationToken.None);
        }

        private void HandleUpdateSystemAlertMessage(UpdateSystemAlertIpcMessage msg)
        {
            SystemAlert = msg.SystemAlert;

            // Only the first message completes initialization; later calls are no-ops.
            _systemStateInitTcs.TrySetResult(null);

            // Sent for every message, even when the alert did not change.
            SystemAlertChangedMessage.SendWith(msg.SystemAlert);
            Logger?.Log(AlertLevels.Info, $"System state service initialization completed.");
        }
    }
}
