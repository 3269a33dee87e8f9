/*
 * Turns IPC connection failures into a user-facing service repair flow. When IpcClientManager
 * raises FailedToConnect, RepairService shows a confirmation modal on the UI thread. If the user
 * agrees, it asks IServiceRepair to repair the service and set it to auto-start, and the outcome
 * comes back through a TaskCompletionSource. A successful repair leads to StartIpc being called
 * again, while a cancel or a failure terminates the app. When Connected fires, any ServiceRepair
 * overlay still on screen is cleared.
 */
using WelleRo.Utilities;
using Log;
using System;
using System.Threading.Tasks;
using ServiceManager.Interfaces;
using DrasaVo.Core.Interfaces;
using DrasaVo.Localization;
using DrasaVo.ViewModels;
using DrasaVo.ViewModels.Overflow.Support;

namespace DrasaVo.Core.Ipc
{
    public class ServiceRepairManager
    {
        private enum ServiceRepairResult
        {
            /// <summary>
            /// The service repair succeeded
            /// </summary>
            Success,
            /// <summary>
            /// The user cancelled the repair.
            /// </summary>
            UserCancelled,
            /// <summary>
            /// The repair failed.
            /// </summary>
            Failed
        }

        /// <summary>
        /// Used both as the event source subscribed in the constructor and as the target of the
        /// retry after a successful repair.
        /// </summary>
        private IpcClientManager _ipcManager;
        private readonly string _logFilePath;

        public ServiceRepairManager(IpcClientManager ipcManager, string logFilePath)
        {
            this._ipcManager = ipcManager;
            this._logFilePath = logFilePath;
            // Subscribed for the life of the IpcClientManager and never removed here.
            this._ipcManager.FailedToConnect += this.OnFailedToConnect;
            this._ipcManager.Connected += this.OnConnected;
        }

        private void OnConnected()
        {
            var uiHelper = this.Resolve<IUiHelper>();
            // ResolveOrDefault plus the null-conditional Clear lets a connection that arrives
            // before any overlay layer is registered pass without error.
            var overlayLayer = this.ResolveOrDefault<IOverlayLayer>();

            uiHelper.DispatchAsync(() =>
            {
                // Clear any repair prompts that might be out there
                return overlayLayer?.Clear(Overlays.ServiceRepair);
            });
        }

        /// <summary>
        /// This is async void because it is an event handler, so the IPC client does not wait for
        /// the dialog flow. If the retried StartIpc throws, FailedToConnect fires again and the
        /// prompt is shown anew.
        /// </summary>
        private async void OnFailedToConnect()
        {
            var logger = this.Resolve<ILogger>();
            switch (await RepairService())
            {
                case ServiceRepairResult.Success:
                    logger.Log(AlertLevels.INFO, "Retrying IPC connection after service repair.");
                    // A retry that fails again ends in InnerStartIpc's catch block, which raises
                    // FailedToConnect and re-enters this handler.
                    await this._ipcManager.StartIpc();
                    break;
                case ServiceRepairResult.UserCancelled:
                    logger.Log(AlertLevels.WARN, "User cancelled service repair. Terminating application.");
                    this.Resolve<IUiHelper>().TerminateApp();
                    break;
                case ServiceRepairResult.Failed:
                // Any value outside the enum is grouped with Failed, so every non-success path
                // other than a cancel ends the app the same way.
                default:
                    logger.Log(AlertLevels.CRITICAL, "Failed to repair service. Terminating application.");
                    this.Resolve<IUiHelper>().TerminateApp();
                    break;
            }
        }

        /// <summary>
        /// All services are resolved on the calling thread before dispatch, and the returned task
        /// completes only when the dispatched flow sets a result.
        /// </summary>
        private Task<ServiceRepairResult> RepairService()
        {
            var logger = this.Resolve<ILogger>();
            var overlayLayer = this.Resolve<IOverlayLayer>();
            var serviceRepair = this.Resolve<IServiceRepair>();
            var uiHelper = this.Resolve<IUiHelper>();

            logger.Log(AlertLevels.INFO, "RepairService: Service not communicating with application.");
            // Set before any dialog is shown, so the repair run can use this path whichever way
            // the user reaches it.
            serviceRepair.LogPath = this._logFilePath;

            var tcs = new TaskCompletionSource<ServiceRepairResult>();

            // Only TrySetResult is used, so a result is set just once. If the dialog flow throws
            // before setting one, Failed is set.
            uiHelper.DispatchAsync(async () =>
            {
                try
                {
                    // Clear any repair prompts that might be out there
                    await overlayLayer.Clear(Overlays.ServiceRepair);
                    var repairServiceModalViewModel = new ConfirmationModalViewModel
                    {
                        HeadingText = Resources.Error,
                        MessageText = Resources.ServiceRepairAttemptRequestMessage,
                        ConfirmButtonLabel = Resources.Repair_AllCaps,
                        CancelButtonLabel = Resources.Quit_AllCaps
                    };
                    logger.Log(AlertLevels.INFO, "RepairService: Showing the repair service prompt modal");
                    await overlayLayer.Show(Overlays.ConfirmationModal, repairServiceModalViewModel);
                    // The Confirmed flag is read only after the modal closes, so its value
                    // reflects the user's choice.
                    await overlayLayer.WaitForClose(Overlays.ConfirmationModal);

                    // Ask the user for permission before trying to repair the service
                    // If they don't consent, just let the app die
                    if (!repairServiceModalViewModel.Confirmed)
                    {
                        tcs.TrySetResult(ServiceRepairResult.UserCancelled);
                        return;
                    }

                    // On success this overlay is left in place. OnConnected clears it once the
                    // retried connection raises Connected.
                    await overlayLayer.Show(Overlays.ServiceRepair, null);

                    logger.Log(AlertLevels.INFO, "RepairService: Starting the repair");
                    if (await serviceRepair.RepairServiceAsync())
                    {
                        // An exception here skips Success and falls into the catch block, so the
                        // result is Failed even though the repair itself worked.
                        await serviceRepair.SetToAutoStartAsync();
                        logger.Log(AlertLevels.INFO, "Retrying IPC connection after service repair.");
                        tcs.TrySetResult(ServiceRepairResult.Success);
                    }
                    else
                    {
                        await overlayLayer.Clear(Overlays.ServiceRepair);
                        var repairFailedModalViewModel = new ConfirmationModalViewModel
                        {
                            HeadingText = Resources.ServiceRepairFailedTitle,
                            MessageText = Resources.ServiceRepairFailedMessage,
                            ConfirmButtonLabel = Resources.ContactSupport_AllCaps,
                            CancelButtonLabel = Resources.Quit_AllCaps
                        };
                        logger.Log(AlertLevels.INFO, "RepairService: Showing the repair service prompt modal");
                        await overlayLayer.Show(Overlays.ConfirmationModal, repairFailedModalViewModel);
                        await overlayLayer.WaitForClose(Overlays.ConfirmationModal);

                        if (repairFailedModalViewModel.Confirmed)
                        {
                            // Awaited before Failed is set, so the app is not terminated until the
                            // contact support view's Show task completes.
                            await this.Resolve<ISecondaryLayer>()
                                .Show(new ContactSupportViewModel(null, ContactSupportViewType.Support));
                        }

                        tcs.TrySetResult(ServiceRepairResult.Failed);
                    }
                }
                catch (Exception ex)
                {
                    logger.Log(AlertLevels.CRITICAL, "RepairService: Repair flow failed: " + ex.Message);
                    tcs.TrySetResult(ServiceRepairResult.Failed);
                }
            });

            logger.Log(AlertLevels.INFO, "RepairService: Returning");
            return tcs.Task;
        }
    }
}
