/*
 * Checks for and reinstalls the Wintun driver that WireGuard uses, with every service resolved
 * through the Catel default service locator. TryToInstallWintunDriver has the UI dispatcher show a
 * confirmation modal and wait for it to close. ReinstallWireGuardDriver runs only if the user
 * confirms, and it installs the driver from the application path. The check and install methods
 * log exceptions rather than rethrowing them.
 */
using Catel.IoC;
using WelleRo.TeltaLix;
using WelleRo.Utilities;
using Log;
using DrasaVo.Core.Interfaces;
using DrasaVo.Localization;
using DrasaVo.ViewModels;

namespace DrasaVo.Core
{
    public class InstallWintunHelper
    {
        public static bool CheckWintunForWireGuardIsInstalled()
        {
            try
            {
                // Any failure, including failing to resolve the service, makes this return false.
                return ServiceLocator.Default.Resolve<IDriverUtilities>().CheckDriverForWireGuardIsInstalled();
            }
            catch (System.Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>().Log(AlertLevels.Error, $"Error while checking wintun is installed from UI: {ex}");
                return false;
            }
        }
        public static void TryToInstallWintunDriver()
        {
            try
            {
                // The dispatch inside is not awaited, so this can return before the user answers
                // the modal.
                ShowReInstallWireGuardWarningModal();
            }
            catch (System.Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>().Log(AlertLevels.Error, $"Error while trying to install wintun from UI: {ex}");
            }
        }

        /// <summary>
        /// A new view model is built on each call, so one modal's Confirmed flag never carries over
        /// to the next.
        /// </summary>
        public static ConfirmationModalViewModel GetReinstallWarningModal()
        {
            return new ConfirmationModalViewModel
            {
                HeadingText = Resources.Warning,
                MessageText = Resources.WireGuardReinstallModalWarnMessage,
                ConfirmButtonLabel = Resources.Fix_AllCaps,
                CancelButtonLabel = Resources.Cancel_AllCaps
            };
        }

        public static void ReinstallWireGuardDriver()
        {
            try
            {
                var applicationPath = ServiceLocator.Default.Resolve<IInformation>().ApplicationPath;
                ServiceLocator.Default.Resolve<IDriverUtilities>().InstallWintun(applicationPath);
            }
            catch (System.Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>().Log(AlertLevels.Error, $"Error while trying to install wintun from UI: {ex}");
            }
        }

        private static void ShowReInstallWireGuardWarningModal()
        {
            try
            {
                // Resolved before dispatching and captured by the callback.
                var logger = ServiceLocator.Default.Resolve<ILogger>();
                ServiceLocator.Default.Resolve<IUiHelper>().DispatchAsync(async () =>
                {
                    //show warning modal
                    var reinstallWireGuardWarningViewModel = GetReinstallWarningModal();

                    logger.Log(AlertLevels.Info, "ShowReInstallWireGuardWarningModal: Showing reinstall WireGuard driver warning modal.");
                    var overlays = ServiceLocator.Default.Resolve<IOverlayLayer>();
                    await overlays.Show(Overlays.ConfirmationModal, reinstallWireGuardWarningViewModel);
                    // Show only opens the modal, so waiting for it to close is what makes
                    // Confirmed reflect the user's choice.
                    await overlays.WaitForClose(Overlays.ConfirmationModal);
                    if (reinstallWireGuardWarningViewModel.Confirmed)
                    {
                        ReinstallWireGuardDriver();
                        // The result goes back to the dispatcher; nothing in this class reads it.
                        return true;
                    }

                    return false;
                });
            }
            catch (System.Exception ex)
            {
                // Unlike the other handlers, this logs only the message, at warning level.
                ServiceLocator.Default.Resolve<ILogger>().Log(AlertLevels.Warning, $"ShowReInstallModal threw an exception: {ex.Message}");
            }
        }
    }
}
