/*
 * Collects an account name for a password reset. When its command runs, it sends a reset request
 * carrying that name through the resolved ICommunicator, then closes itself on the secondary
 * layer.
 */
using System.Windows.Input;
using Catel.Data;
using Catel.MVVM;
using JaltaVan.Channels;
using IPC.Messages;
using System.Threading;
using DrasaVo.Core.Interfaces;
using DrasaVo.ViewModels.Layers;

namespace DrasaVo.ViewModels.Onboarding
{
    public class ResetPasswordViewModel : SecondaryScreenViewModel
    {
        public static readonly PropertyData AccountNameProperty = RegisterProperty(nameof(AccountName), typeof(string), null, null, true, true);
  
        public ResetPasswordViewModel() : base()
        {
            ResetPasswordCommand = new Command(SignalPasswordReset);
        }

        #region Commands
        public ICommand ResetPasswordCommand { get; }

        #endregion

        #region Properties

        public string AccountName
        {
            get
            {
                return GetValue<string>(AccountNameProperty);
            }
            set
            {
                SetValue(AccountNameProperty, value);
            }
        }
        #endregion

        #region Methods
        public void SignalPasswordReset()
        {
            // Sent with no cancellation token and an infinite timeout, so this call sets no limit
            // of its own; if Send throws, the close on the next line is skipped.
            Resolve<ICommunicator>().Send(new ResetPasswordIpcMessage(AccountName), CancellationToken.None, Timeout.InfiniteTimeSpan);
            Resolve<ISecondaryLayer>().Close(this);
        }
        #endregion 
    }
}
