/*
 * Listens for state updates over IPC and, when one arrives and no session is running, drives a
 * troubleshooting session through overlays. A Connected or Unexpected status shows a result
 * overlay at once, a Needed status first asks the user through a prompt, and any other status goes
 * straight to a progress overlay that only watches. The progress outcome then picks the result
 * overlay. Two flags keep sessions from overlapping: IsTroubleshooting, checked on arrival, and a
 * lock-guarded flag taken at the start of Troubleshoot. Once that flag is taken, every exit clears
 * the start and progress overlays, sends a disconnect request and resets both flags.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using JaltaVan.Channels;
using WelleRo.Threading;
using WelleRo.Utilities;
using WelleRo.Utilities.Diagnostics.Tests;
using CybeDex.Enums;
using IPC.Messages.AutomaticTroubleshooting;
using Log;
using DrasaVo.Core.Interfaces;
using DrasaVo.ViewModels;
using DrasaVo.ViewModels.AutomaticTroubleshooting;
using Status = WelleRo.Utilities.Diagnostics.Status;

namespace DrasaVo.Core
{
    /// <summary>
    /// Takes care of all the heavy lifting related to Automatic Troubleshooting inside DrasaVo
    /// </summary>
    public sealed class TroubleshootingWizard : ITroubleshootingWizard, IDisposable
    {
        /// <summary>
        /// Guards _isExecutingTroubleshootingMethod so checking and setting it happen as one step.
        /// </summary>
        private readonly object _syncObject = new object();
        private bool _isExecutingTroubleshootingMethod;

        /// <summary>
        /// Instantiates this type
        /// </summary>
        public TroubleshootingWizard()
        {
            // From construction until Dispose, every StateUpdatedIpcMessage reaches the handler,
            // except while RunProgress has it unregistered.
            this.Resolve<ICommunicator>()
                .Register<StateUpdatedIpcMessage>(HandleStateUpdatedIpcMessage);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // ResolveOrDefault with the null-conditional call lets Dispose finish even when no
            // communicator can be resolved.
            this.ResolveOrDefault<ICommunicator>()
                ?.Unregister<StateUpdatedIpcMessage>(HandleStateUpdatedIpcMessage);
        }

        /// <inheritdoc/>
        public bool IsTroubleshooting { get; private set; }

        private void HandleStateUpdatedIpcMessage(StateUpdatedIpcMessage message)
        {
            // The task is discarded, so the handler returns at once; ProcessUpdates catches and
            // logs its own exceptions.
            _ = ProcessUpdates(message);
        }

        private async Task ProcessUpdates(StateUpdatedIpcMessage message)
        {
            var logger = this.Resolve<ILogger>();

            // IsTroubleshooting is set only after the prompt, so a message that arrives during the
            // prompt passes this check and is stopped by the lock flag in Troubleshoot instead.
            if (IsTroubleshooting)
            {
                return;
            }

            try
            {
                var state = message.Status;
                var protocols = message.ProtocolStatuses;

                await Troubleshoot(state, protocols);
            }
            catch (Exception ex)
            {
                // Exceptions that Troubleshoot rethrows after its cleanup end up here and are only
                // logged.
                logger.Log(AlertLevels.WARN, $"Unexpected error while troubleshooting: {ex}");
            }
        }

        private async Task<ProgressResult> RunProgress(
            IOverlayLayer overlayLayer,
            Status initialStatus,
            System.Collections.Generic.IEnumerable<Tuple<Protocol, Status>> protocols,
            bool alreadyRunning)
        {
            var ipc = this.Resolve<ICommunicator>();

            // The return expression reads viewModel.Result before the using block disposes the
            // view model.
            using (var viewModel = new ProgressViewModel(initialStatus, protocols.ToList()))
            {
                var waiter = new AsyncEventWaiter();
                try
                {
                    // The service will interfere with the troubleshooting process if it's running 
                    ipc.Unregister<StateUpdatedIpcMessage>(HandleStateUpdatedIpcMessage);

                    // Subscribing before Show and Start means an early Completed event still
                    // signals the waiter.
                    viewModel.Completed += waiter.SignalHandler;
                    await overlayLayer.Show(Overlays.TroubleShootConnectionProgress, viewModel)
                        .ConfigureAwait(false);

                    // When the service is already troubleshooting, the overlay only follows the
                    // run, and Start is not called.
                    if (!alreadyRunning)
                    {
                        await viewModel
                          .Start(CancellationToken.None, TimeSpan.FromSeconds(15))
                          .ConfigureAwait(false);
                    }
                    // The wait has no timeout, so this method returns only after Completed fires.
                    await waiter.WaitAsync(Timeout.InfiniteTimeSpan, CancellationToken.None)
                      .ConfigureAwait(false);
                }
                finally
                {
                    viewModel.Completed -= waiter.SignalHandler;
                    // Re-registering in finally restores the handler even if Show, Start or the
                    // wait throws.
                    ipc.Register<StateUpdatedIpcMessage>(HandleStateUpdatedIpcMessage);
                }

                return viewModel.Result;
            }
        }

        private async Task<PromptViewModel.TroubleshootingPromptResult> RunPrompt(
            IOverlayLayer overlayLayer)
        {
            var viewModel = new PromptViewModel();
            var waiter = new AsyncEventWaiter();
            try
            {
                viewModel.Completed += waiter.SignalHandler;
                await overlayLayer.Show(Overlays.TroubleShootConnectionStart, viewModel)
                    .ConfigureAwait(false);
                await waiter.WaitAsync(Timeout.InfiniteTimeSpan, CancellationToken.None);
            }
            finally
            {
                viewModel.Completed -= waiter.SignalHandler;
            }
            // Read after Completed has fired, so it holds the user's choice.
            return viewModel.Result;
        }

        private async Task Troubleshoot(
            Status initialStatus,
            System.Collections.Generic.IEnumerable<Tuple<Protocol, Status>> protocols)
        {
            // Only the first caller gets past here. Later callers return before the try, so they
            // skip the cleanup in finally and leave the flags untouched.
            lock (_syncObject)
            {
                if (_isExecutingTroubleshootingMethod)
                {
                    return;
                }
                _isExecutingTroubleshootingMethod = true;
            }

            var ipc = this.Resolve<ICommunicator>();
            var logger = this.Resolve<ILogger>();
            var overlayLayer = this.Resolve<IOverlayLayer>();
            // The exception is held and rethrown after finally, so the awaited cleanup runs first.
            // ExceptionDispatchInfo keeps the original stack trace.
            object exception = null;
            try
            {
                // Example: Connected shows the success overlay with a null view model. Unexpected
                // shows the failure overlay with FailureType.InitialState. Neither case shows a
                // prompt or progress.
                if (initialStatus is Status.Connected or Status.Unexpected)
                {
                    logger.Log(AlertLevels.INFORM,
                      $"Troubleshooting started with final result: {initialStatus}");
                    var overlay = initialStatus == Status.Connected
                      ? Overlays.TroubleShootConnectionSuccess
                      : Overlays.TroubleShootConnectionFailure;
                    FailureViewModel viewModel = initialStatus == Status.Connected
                      ? null
                      : new FailureViewModel(FailureType.InitialState);
                    // A disconnect is sent here, and finally sends another one.
                    await Signal(Request.DisconnectVPN).ConfigureAwait(false);
                    await overlayLayer.Show(overlay, viewModel).ConfigureAwait(false);
                    return;
                }

                // Only Needed means the tests have not started yet. Any other status reaching this
                // point (Connected and Unexpected have already returned) means the service is
                // already troubleshooting, so the prompt is skipped and the tests are not started
                // again.
                var alreadyRunning = initialStatus != Status.Needed;
                if (!alreadyRunning)
                {
                    var result = await RunPrompt(overlayLayer);
                    // Any prompt result other than Continue ends the session without showing
                    // progress.
                    if (result != PromptViewModel.TroubleshootingPromptResult.Continue)
                    {
                        logger.Log(AlertLevels.INFORM,
                          $"Troubleshooting denied ({result})");
                        await Signal(Request.DisconnectVPN).ConfigureAwait(false);
                        return;
                    }
                }

                // Set before progress starts, so ProcessUpdates ignores later updates.
                IsTroubleshooting = true;
                // RunProgress runs until its first await, which includes unregistering the handler
                // and asking for the progress overlay. Only after that is the prompt overlay
                // cleared.
                var progressTask = RunProgress(overlayLayer, initialStatus, protocols, alreadyRunning);
                await overlayLayer.Clear(Overlays.TroubleShootConnectionStart)
                  .ConfigureAwait(false);
                var progressResult = await progressTask.ConfigureAwait(false);
                switch (progressResult)
                {
                    case ProgressResult.Canceled:
                        logger.Log(AlertLevels.WARN, "Troubleshooting canceled");
                        break;

                    case ProgressResult.Error:
                        logger.Log(AlertLevels.WARN,
                          "Troubleshooting failed with unknown error");
                        await overlayLayer.Show(Overlays.TroubleShootConnectionFailure,
                          new FailureViewModel(FailureType.UIError)).ConfigureAwait(false);
                        break;

                    case ProgressResult.Failure:
                        logger.Log(AlertLevels.WARN, "Troubleshooting failed");
                        await overlayLayer.Show(Overlays.TroubleShootConnectionFailure,
                          new FailureViewModel(FailureType.Reported)).ConfigureAwait(false);
                        break;

                    case ProgressResult.Success:
                        logger.Log(AlertLevels.WARN, "Troubleshooting succeeded");
                        await overlayLayer.Show(Overlays.TroubleShootConnectionSuccess, null)
                          .ConfigureAwait(false);
                        break;

                    // Handles a ProgressResult value outside the four listed cases.
                    default:
                        logger.Log(AlertLevels.WARN,
                          "Troubleshooting completed without a result");
                        break;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                // The nested try makes sure both flags are reset even if clearing an overlay or
                // the disconnect request throws.
                try
                {
                    await overlayLayer.Clear(Overlays.TroubleShootConnectionStart)
                      .ConfigureAwait(false);
                    await overlayLayer.Clear(Overlays.TroubleShootConnectionProgress)
                      .ConfigureAwait(false);
                    await Signal(Request.DisconnectVPN);
                }
                finally
                {
                    IsTroubleshooting = false;
                    lock (_syncObject)
                    {
                        _isExecutingTroubleshootingMethod = false;
                    }
                }
            }

            if (exception is Exception ex2)
            {
                // Rethrows after cleanup; ProcessUpdates then logs it.
                ExceptionDispatchInfo.Capture(ex2).Throw();
            }
        }

        /// <summary>
        /// Sends the request with no cancellation and a 15-second timespan, and returns the send
        /// task for the caller to await.
        /// </summary>
        private Task Signal(Request request)
        {
            return this.Resolve<ICommunicator>().Send(new RequestIpcMessage(request),
                CancellationToken.None, TimeSpan.FromSeconds(15));
        }
    }
}
