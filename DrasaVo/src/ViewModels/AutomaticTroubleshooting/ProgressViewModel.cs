/*
 * Tracks troubleshooting that runs in the service, reached through ICommunicator. The constructor
 * registers for state updates, and Dispose removes that registration. Start only sends the
 * request. Completion comes from a final state update, from Cancel, or from a failed Start
 * request. All three go through Complete, which lets only the first one set Result and raise
 * Completed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Catel.Data;
using Catel.MVVM;
using CybeDex.Enums;
using IPC.Messages.AutomaticTroubleshooting;
using JaltaVan.Channels;
using Log;
using WelleRo.Utilities;
using WelleRo.Utilities.Diagnostics.Tests;
using Status = WelleRo.Utilities.Diagnostics.Status;

namespace DrasaVo.ViewModels.AutomaticTroubleshooting
{
    /// <summary>
    /// Follows the service's troubleshooting: the overall status and each protocol's, as the
    /// service publishes them. <see cref="Completed"/> is raised once, when the troubleshooting
    /// ended, with its <see cref="Result"/>.
    /// </summary>
    public sealed class ProgressViewModel : FenlatecViewModel
    {
        /// <summary>
        /// 0 until completed, then 1; an int so Interlocked can swap it.
        /// </summary>
        private int _isCompleted;

        public ProgressViewModel(Status initialStatus, IList<Tuple<Protocol, Status>> protocols)
        {
            Status = initialStatus;
            Protocols = protocols;
            CancelCommand = new TaskCommand(Cancel);
            // Updates can arrive as soon as this runs, before Start is called.
            Resolve<ICommunicator>().Register<StateUpdatedIpcMessage>(HandleStateUpdatedIpcMessage);
        }

        public event EventHandler Completed;

        public ProgressResult Result { get; private set; }

        public ICommand CancelCommand { get; }

        public Status Status
        {
            get => GetValue<Status>(StatusProperty);
            private set => SetValue(StatusProperty, value);
        }

        public static readonly PropertyData StatusProperty = RegisterProperty(nameof(Status), typeof(Status));

        /// <summary>
        /// Each protocol under test with its status.
        /// </summary>
        public IList<Tuple<Protocol, Status>> Protocols
        {
            get => GetValue<IList<Tuple<Protocol, Status>>>(ProtocolsProperty);
            private set => SetValue(ProtocolsProperty, value);
        }

        public static readonly PropertyData ProtocolsProperty = RegisterProperty(nameof(Protocols), typeof(IList<Tuple<Protocol, Status>>));

        /// <summary>
        /// Asks the service to start troubleshooting; a request that fails ends it with
        /// <see cref="ProgressResult.Error"/>.
        /// </summary>
        public async Task Start(CancellationToken token, TimeSpan timeout)
        {
            try
            {
                // A send that succeeds leaves the model running; the result comes later from the
                // state updates.
                await Resolve<ICommunicator>().Send(new RequestIpcMessage(Request.Start), token, timeout).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                TryResolve<ILogger>()?.Log(AlertLevels.Warn, $"Troubleshooting could not be started: {e.Message}");
                Complete(ProgressResult.Error);
            }
        }

        private async Task Cancel()
        {
            try
            {
                // Uses a fixed 15-second timeout that cannot be cancelled, so the user's cancel is
                // not itself cut short.
                await Resolve<ICommunicator>().Send(new RequestIpcMessage(Request.Cancel), CancellationToken.None, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                TryResolve<ILogger>()?.Log(AlertLevels.Warn, $"Troubleshooting could not be cancelled: {e.Message}");
            }

            // Completes as Canceled even when the request failed. A Canceled update that arrives
            // afterwards is then ignored by Complete.
            Complete(ProgressResult.Canceled);
        }

        private void HandleStateUpdatedIpcMessage(StateUpdatedIpcMessage message)
        {
            Status = message.Status;
            // Copies the statuses into a new list instead of keeping the message's collection.
            Protocols = new List<Tuple<Protocol, Status>>(message.ProtocolStatuses);
            // Both Succeeded and Connected count as success. Any status not listed keeps the
            // troubleshooting running.
            switch (message.Status)
            {
                case Status.Succeeded:
                case Status.Connected:
                    Complete(ProgressResult.Success);
                    break;
                case Status.Failed:
                    Complete(ProgressResult.Failure);
                    break;
                case Status.Canceled:
                    Complete(ProgressResult.Canceled);
                    break;
                case Status.Unexpected:
                    Complete(ProgressResult.Error);
                    break;
            }
        }

        private void Complete(ProgressResult result)
        {
            // The first caller swaps 0 to 1 and goes on; any later caller sees 1 and returns. For
            // example, after Cancel completes as Canceled, a Succeeded update that arrives later
            // changes nothing.
            if (Interlocked.Exchange(ref _isCompleted, 1) == 1)
            {
                return;
            }

            // Result is set before the event is raised, so handlers read the final value.
            Result = result;
            Completed?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool isDisposing)
        {
            // Removes the handler registered in the constructor, so updates stop reaching a
            // disposed model.
            TryResolve<ICommunicator>()?.Unregister<StateUpdatedIpcMessage>(HandleStateUpdatedIpcMessage);
            base.Dispose(isDisposing);
        }
    }
}
