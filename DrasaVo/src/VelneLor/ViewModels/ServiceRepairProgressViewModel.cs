using System;
using Catel.IoC;
using Catel.Logging;
using Catel.Messaging;
using ServiceManager.Interfaces;
using VelneLor.Messages;
using VelneLor.Model;

namespace VelneLor.ViewModels
{
    public class ServiceRepairProgressViewModel : ProgressControlViewModel
    {
        /// <summary>
        /// Resolved anew on each access, so every use goes to the instance the locator currently
        /// holds.
        /// </summary>
        protected IServiceRepair Repair => this.GetServiceLocator().ResolveType<IServiceRepair>();

        /// <summary>
        /// Creates a progress view model that performs a service repair that may be canceled.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="cancelText"></param>
        public ServiceRepairProgressViewModel(string message, string cancelText,
                                                     Func<bool?> customRepair = null)
            : base(message, cancelText)
        {
            //Enable service-side repair cancel on Source cancel.
            Repair.EnableCancellation(Source.Token);

            // Happening when the control is displayed.
            Work = () =>
            {
                LogInfo("Beginning service repairs task.");
                // Stays null when the repair is cancelled or throws OperationCanceledException, so
                // the dialog result means "no outcome" rather than failure.
                bool? repaired = null;
                try
                {
                    // A supplied delegate replaces the service repair entirely, but it still runs
                    // under the same cancellation reset and result message.
                    if (customRepair != null)
                        repaired = customRepair();
                    else
                        repaired = Repair.RepairService();
                }
                catch (OperationCanceledException)
                {
                    LogInfo("Repair operations canceled.");
                }
                finally
                {
                    LogInfo("Completing service repairs task.");

                    // We're done here
                    Repair.ResetCancellation();
                }

                // Don't clear this on cancel since interruption of the repairs would leave the service in an unrepaired state.
                ProgressControlSetDialogResultMessage.SendWith(repaired);
            };

            // this ensures completion checking once display is complete
            // and user interaction is disabled.
            IsIndeterminate = true;
        }
    }
}
