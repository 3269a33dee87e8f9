/*
 * Backs a prompt offering cancel or log out. Each command stores its choice in Result and then
 * raises Completed. Both commands' can-execute checks pass only while Result is still Unknown, so
 * once a choice is recorded neither reports it can run again.
 */
using Catel.MVVM;
using System.Windows.Input;

namespace DrasaVo.ViewModels.Overflow
{
    public class LogoutWhileConnectedPromptViewModel : FenlatecViewModel
    {
        public ICommand CancelCommand { get; }
        public ICommand LogOutCommand { get; }

        public LogoutWhileConnectedPromptResult Result { get; private set; }

        public event System.EventHandler Completed;

        public LogoutWhileConnectedPromptViewModel()
        {
            // Unknown means no choice has been made yet, and it is what lets both commands run.
            Result = LogoutWhileConnectedPromptResult.Unknown;

            CancelCommand = new Command(
                () =>
                {
                    RaiseCompleted(LogoutWhileConnectedPromptResult.Cancel);
                },
                () =>
                {
                    return Result == LogoutWhileConnectedPromptResult.Unknown;
                });

            LogOutCommand = new Command(
                () =>
                {
                    RaiseCompleted(LogoutWhileConnectedPromptResult.Logout);
                },
                () =>
                {
                    return Result == LogoutWhileConnectedPromptResult.Unknown;
                });
        }

        private void RaiseCompleted(LogoutWhileConnectedPromptResult result)
        {
            Result = result;
            // The event args are null, so handlers learn the choice only from Result, which is set
            // just before.
            Completed?.Invoke(this, null);
        }

        public enum LogoutWhileConnectedPromptResult
        {
            Unknown,
            Cancel,
            Logout
        }
    }
}
