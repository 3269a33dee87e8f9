using System;
using System.Windows.Input;
using Catel.MVVM;

namespace DrasaVo.ViewModels.AutomaticTroubleshooting
{
    /// <summary>
    /// Asks whether to look for a protocol that connects; <see cref="Completed"/> is raised once,
    /// when the user has answered.
    /// </summary>
    public class PromptViewModel : FenlatecViewModel
    {
        public enum TroubleshootingPromptResult
        {
            /// <summary>
            /// No answer yet.
            /// </summary>
            Unknown,
            Continue,
            Cancel,
        }

        public PromptViewModel()
        {
            ContinueCommand = new Command(() => Answer(TroubleshootingPromptResult.Continue));
            CancelCommand = new Command(() => Answer(TroubleshootingPromptResult.Cancel));
        }

        public event EventHandler Completed;

        public TroubleshootingPromptResult Result { get; private set; }

        public ICommand ContinueCommand { get; }

        public ICommand CancelCommand { get; }

        private void Answer(TroubleshootingPromptResult result)
        {
            if (Result != TroubleshootingPromptResult.Unknown)
            {
                return;
            }

            Result = result;
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
