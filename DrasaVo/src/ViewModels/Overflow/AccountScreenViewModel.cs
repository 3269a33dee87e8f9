/*
 * Shows the signed-in user's name and account level, and opens a manage-account web link that an
 * AutoRefreshingPreAuthedLink keeps current. The constructor picks the target URL from the account
 * realm and starts the refresher. It then subscribes to account-info, login and logout messages
 * and calls Update once. Each later message also calls Update, which copies user data into the
 * bindable properties and pushes the username into the refresher. Dispose stops the refresher and
 * removes the three subscriptions.
 */
using System;
using System.Reflection.Emit;
using System.Windows.Input;
using Catel.Data;
using Catel.Messaging;
using Catel.MVVM;
using Catel.Windows;
using WelleRo.Utilities;
using WelleRo.Utilities.Exceptions;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Core.Utilities;
using DrasaVo.Messages;
using DrasaVo.ViewModels.Layers;

using Command = Catel.MVVM.Command;

namespace DrasaVo.ViewModels.Overflow
{
    public class AccountScreenViewModel : SecondaryScreenViewModel, IDisposable
    {
        public static readonly PropertyData AccountTypeProperty = RegisterProperty(nameof(AccountType), typeof(string));
        public static readonly PropertyData UsernameProperty = RegisterProperty(nameof(Username), typeof(string));

        private readonly ExceptionFormatter _exFormatter;
        /// <summary>
        /// Owns the manage-account link. It is created and started in the constructor and disposed
        /// in Dispose, and Update keeps its Username in step with the current user.
        /// </summary>
        private readonly AutoRefreshingPreAuthedLink _manageAccountLinkRefresher;

        public ICommand ManageAccountCommand { get; }

        public AccountScreenViewModel()
        {
            _exFormatter = new ExceptionFormatter();

            ManageAccountCommand = new Command(ManageAccount);

            var accountService = this.ResolveOrDefault<IAccountService>();

            // A realm equal to the string "2" selects the GN manage link. Any other realm, or a
            // missing service or account info, selects the GF link. The choice is made once here
            // and does not follow later realm changes.
            var targetUrl = string.Equals(accountService?.AccountInfo?.Realm, "2") ? Resolve<IUrls>().ManageGNAccountLink : Resolve<IUrls>().ManageGFAccountLink;
            _manageAccountLinkRefresher = new AutoRefreshingPreAuthedLink(targetUrl);
            _manageAccountLinkRefresher.Start();

            // All three message types go to the same generic handler, which ignores the payload
            // and re-reads state from the account service.
            AccountInfoChangedMessage.Register(this, HandleMessage);
            LoggedInMessage.Register(this, HandleMessage);
            LoggedOutMessage.Register(this, HandleMessage);

            Update();
        }

        public string AccountType
        {
            get => GetValue<string>(AccountTypeProperty);
            set => SetValue(AccountTypeProperty, value);
        }

        public string Username
        {
            get => GetValue<string>(UsernameProperty);
            set => SetValue(UsernameProperty, value);
        }

        protected override void Dispose(bool isDisposing)
        {
            // This guard lets Dispose be called more than once without disposing the refresher or
            // unregistering twice.
            if(IsDisposed)
                return;

            base.Dispose(isDisposing);
            // The refresher is disposed and the messages unregistered only on explicit disposal;
            // with isDisposing false, both are left as they are.
            if(isDisposing)
            {
                _manageAccountLinkRefresher.Dispose();

                AccountInfoChangedMessage.Unregister(this, HandleMessage);
                LoggedInMessage.Unregister(this, HandleMessage);
                LoggedOutMessage.Unregister(this, HandleMessage);
            }
        }

        private void HandleMessage<TMessage, TData>(MessageBase<TMessage, TData> msg)
            where TMessage : MessageBase<TMessage, TData>, new()
        {
            Update();
        }

        private void ManageAccount()
        {
            // The link is read at click time, so it is whatever the refresher last produced. If
            // opening fails, the failure is only logged.
            if (!Resolve<IUrls>().TryOpenLink(_manageAccountLinkRefresher.Link))
            {
                Resolve<Log.ILogger>().Log(Log.AlertLevels.Warning, "Could not open manage-account link");
            }

            // Reset and TriggerRefresh run whether or not the link opened, so a new link is
            // requested after every click.
            _manageAccountLinkRefresher.Reset();
            _manageAccountLinkRefresher.TriggerRefresh();
        }

        private void Update()
        {
            var logger = this.ResolveOrDefault<Log.ILogger>();
            try
            {
                var accountService = this.ResolveOrDefault<IAccountService>();

                var username = accountService?.CurrentUser;
                // Comparing before assigning means Reset runs only when the user actually changes,
                // e.g. from null to a name on login or from a name to null on logout. A repeated
                // message for the same user keeps the link and only triggers a refresh.
                if(Username != username)
                {
                    _manageAccountLinkRefresher.Reset();
                }
                Username = username;

                AccountType = accountService?.AccountInfo?.AccountLevelDescription;

                _manageAccountLinkRefresher.Username = Username;

                _manageAccountLinkRefresher.TriggerRefresh();
            }
            catch(Exception ex)
            {
                // Any exception from the service or the refresher is logged, not rethrown, so
                // neither the constructor nor a message handler fails here. If the logger is not
                // registered it is null, and the error is dropped.
                logger?.Log(Log.AlertLevels.Error, $"Failed to update account information on login: {ex}");
            }
        }
    }
}
