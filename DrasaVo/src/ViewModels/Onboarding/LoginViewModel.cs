/*
 * Drives the login screen. The login command shows a logging-in overlay and passes the lowercased
 * username and the password to the account service; in VPN test mode it also passes an overridden
 * API hostname and a critical-connect flag. The outcome arrives separately as a
 * LoginAttemptedMessage, and its result decides what is shown next on the UI dispatcher, after
 * which the overlay is cleared. On success the username is remembered, the password is dropped and
 * the screen closes itself. Settings seeded at construction are kept current through change
 * messages until disposal unregisters every handler.
 */
using System.Net;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Input;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using Catel.Messaging;
using IPC.Messages.Account;
using DrasaVo.Core.Interfaces;
using DrasaVo.Enums;
using DrasaVo.Localization;
using DrasaVo.Messages;
using DrasaVo.Messages.SettingsMessages;
using DrasaVo.ViewModels.Layers;
using DrasaVo.ViewModels.Overflow.Support;
using WelleRo.Threading;
using CybeDex;
using Newtonsoft.Json.Linq;
using DrasaVo.Core.Helpers;
using Log;
using DrasaVo.Core.Services;
using System;

namespace DrasaVo.ViewModels.Onboarding
{
    public class LoginViewModel : SecondaryScreenViewModel, ILoginViewModel
    {
        #region Constructor


        private readonly SingletonTask _resetPasswordTask;

        /// <summary>
        /// Wires the commands, subscribes to the messages that report login outcomes and settings
        /// changes, and seeds state from settings; Dispose removes the same four subscriptions.
        /// </summary>
        public LoginViewModel()
        {
            _resetPasswordTask = new SingletonTask(OpenResetPasswordPromptAsync);
            ForgotPasswordCommand = new Command(OpenResetPasswordPrompt);
            LogInCommand = new Command(Login);
            TrialSignUpCommand = new Command(OpenTrialSignUpLink);

            //Register for messages
            MessageBase<LoggedInMessage, string>.Register(this, HandleLoggedInMessage);
            // The tuple carries the username, the login result and the account settings bag, which
            // HandleLoginAttemptedMessage reads as Item1, Item2 and Item3.
            MessageBase<LoginAttemptedMessage, Tuple<string, LoginResponseIpcMessage.LoginResult, AccountSettingsBag>>.Register(this, HandleLoginAttemptedMessage);

            MessageBase<OverriddenAPIHostnameChangedMessage, string>.Register(this, HandleOverriddenAPIHostnameChangedMessageMessage);
            MessageBase<AllowConnectToCriticalChangedMessage, bool>.Register(this, HandleAllowConnectToCriticalChangedMessageMessage);

            // TryResolve may yield null, which the check below handles by leaving Username unset;
            // a stored empty name is also ignored.
            var uiSettingsService = this.TryResolve<IUiSettings>();
            
            var settingsService = this.Resolve<ISimpleSettingsService>();

            // With no settings service, VPN test mode and critical-connect default to false and
            // the hostname to null.
            VPNTest = settingsService?.VPNTest ?? false;

            APIHostname = settingsService?.OverriddenAPIHostname;

            AllowConnectToCritical = settingsService?.AllowConnectToCritical ?? false;


            if (uiSettingsService != null && !string.IsNullOrEmpty(uiSettingsService.LastLoggedInUsername))
            {
                Username = uiSettingsService.LastLoggedInUsername;
            }
        }

        /// <summary>
        /// Keeps APIHostname in step with settings changes made while this screen exists; a null
        /// message is ignored.
        /// </summary>
        private void HandleOverriddenAPIHostnameChangedMessageMessage(OverriddenAPIHostnameChangedMessage message)
        {
            if(message == null)
                return;

            APIHostname = message.Data;
        }

        /// <summary>
        /// Same pattern as the hostname handler, for the critical-connect flag that LoginAsync
        /// sends only in VPN test mode.
        /// </summary>
        private void HandleAllowConnectToCriticalChangedMessageMessage(AllowConnectToCriticalChangedMessage message)
        {
            if(message == null)
                return;

            AllowConnectToCritical = message.Data;
        }

        #endregion

        #region Properties
        public ICommand ForgotPasswordCommand { get; }
        public ICommand LogInCommand { get; }
        public ICommand TrialSignUpCommand { get; }

        public bool IsLoginEnabled
        {
            get { return GetValue<bool>(IsLoginEnabledProperty); }
            set { SetValue(IsLoginEnabledProperty, value); }
        }

        public SecureString Password
        {
            get { return GetValue<SecureString>(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        public string Username
        {
            get { return GetValue<string>(UsernameProperty); }
            set { SetValue(UsernameProperty, value); }
        }

        public string APIHostname
        {
            get { return GetValue<string>(APIHostnameProperty); }
            set { SetValue(APIHostnameProperty, value); }
        }

        public bool AllowConnectToCritical
        {
            get { return GetValue<bool>(AllowConnectToCriticalProperty); }
            set { SetValue(AllowConnectToCriticalProperty, value); }
        }

        public bool VPNTest
        {
            get { return GetValue<bool>(VPNTestProperty); }
            set { SetValue(VPNTestProperty, value); }
        }

        #endregion

        #region PropertyData

        /// <summary>
        /// Catel registered properties backing the GetValue/SetValue accessors above, which raise
        /// change notifications for bindings.
        /// </summary>
        public static readonly PropertyData IsLoginEnabledProperty = RegisterProperty(nameof(IsLoginEnabled), typeof(bool));

        public static readonly PropertyData PasswordProperty = RegisterProperty(nameof(Password), typeof(SecureString));
        public static readonly PropertyData UsernameProperty = RegisterProperty(nameof(Username), typeof(string));
        public static readonly PropertyData VPNTestProperty = RegisterProperty(nameof(VPNTest), typeof(bool));
        public static readonly PropertyData APIHostnameProperty = RegisterProperty(nameof(APIHostname), typeof(string));
        public static readonly PropertyData AllowConnectToCriticalProperty = RegisterProperty(nameof(AllowConnectToCritical), typeof(bool));

        #endregion

        protected override void Dispose(bool isDisposing)
        {
            // This guard makes a repeated Dispose call a no-op, so the handlers are not
            // unregistered twice.
            if (IsDisposed)
            {
                return;
            }
            base.Dispose(isDisposing);

            // Unregistering on managed disposal stops the messenger from calling handlers on a
            // disposed screen.
            if (isDisposing)
            {
                //Unregister for messages
                MessageBase<LoggedInMessage, string>.Unregister(this, HandleLoggedInMessage);
                MessageBase<LoginAttemptedMessage, Tuple<string, LoginResponseIpcMessage.LoginResult, AccountSettingsBag>>.Unregister(this, HandleLoginAttemptedMessage);
                MessageBase<OverriddenAPIHostnameChangedMessage, string>.Unregister(this, HandleOverriddenAPIHostnameChangedMessageMessage);
                MessageBase<AllowConnectToCriticalChangedMessage, bool>.Unregister(this, HandleAllowConnectToCriticalChangedMessageMessage);
            }
        }

        #region Handler Methods
        private void HandleLoginAttemptedMessage(LoginAttemptedMessage msg)
        {
            if (msg == null)
                return;

            // A message without data falls back to Failure. No case below names Failure, so it
            // ends in the generic failure notification.
            var result = msg.Data?.Item2 ?? LoginResponseIpcMessage.LoginResult.Failure;
            var username = msg.Data?.Item1;
            var settingsBag = msg.Data?.Item3;

            HandleLoginAttempt(result, username, settingsBag);
        }

        private async Task HandleLoginAttempt(LoginResponseIpcMessage.LoginResult result, string username, AccountSettingsBag settingsBag)
        {
            // All branches run on the UI dispatcher because they show overlays, notifications and
            // screens.
            await this.Resolve<IUiHelper>().DispatchAsync(async () =>
            {
                try
                {
                    this.Resolve<ILogger>().Log(AlertLevels.Debug, result == LoginResponseIpcMessage.LoginResult.Success ? "Login succeeded for " + username : $"Login failed for {username} with result {result}");

                    switch (result)
                    {
                        case LoginResponseIpcMessage.LoginResult.NoVerification:
                            await this.Resolve<IOverlayLayer>().Show(
                                Overlays.VerifyAccount,
                                new VerifyAccountViewModel(settingsBag?.CanonicalUserName ?? username?.Trim() ));
                            break;
                        case LoginResponseIpcMessage.LoginResult.Unverified:
                            await this.Resolve<IOverlayLayer>().Show(
                                Overlays.VerifyAccount,
                                new VerifyAccountViewModel(settingsBag?.CanonicalUserName ?? username?.Trim()));
                            break;
                        case LoginResponseIpcMessage.LoginResult.CancelSignup:
                            var helper = new CommonHelper();

                            // Uses the screen's current Username and Password, not the username
                            // carried in the message.
                            string autoSignupToken = helper.getSignupToken(Username, Password);

                            if(!String.IsNullOrEmpty(autoSignupToken))
                            {
                                IUrls urLs = this.Resolve<IUrls>();
                                // The token is appended as a URI fragment, so a sign-up link L and
                                // a token T open as L#T.
                                Uri link = new Uri(urLs.TrialSignUpLink?.ToString() + "#" + autoSignupToken);
                                urLs.TryOpenLink(link);
                            }
                            else
                            {
                                // Without a token the credentials count as invalid: a notification
                                // is shown and InvalidCredentialsMessage is broadcast with the
                                // message's username.
                                this.Resolve<INotificationLayer>().Show(Resources.InvalidCredentials);
                                Catel.Messaging.MessageBase<DrasaVo.Messages.InvalidCredentialsMessage, string>.SendWith(username);
                            }
                                

                            break;
                        case LoginResponseIpcMessage.LoginResult.UpgradeRequired:
                            // Password is the screen's current SecureString, from which the
                            // upgrade screen builds its pre-authenticated link.
                            var upgradeAcctVm = new UpgradeAccountViewModel(username, Password);
                            // The continuation disposes the upgrade view model once the Show task
                            // completes, which releases its link refresher. Awaiting it keeps the
                            // LoggingIn overlay up until then, because the finally block runs
                            // afterwards.
                            await this.Resolve<ISecondaryLayer>().Show(upgradeAcctVm).ContinueWith(_ =>
                            {
                                upgradeAcctVm.Dispose();
                            });
                            break;
                        case LoginResponseIpcMessage.LoginResult.NoNetworkAccess:
                            this.Resolve<INotificationLayer>().Show(Resources.NetworkFailureAndRetryMessage);
                            break;
                        case LoginResponseIpcMessage.LoginResult.AccountExpired:
                            ShowExpiredAccountModal();
                            break;
                        case LoginResponseIpcMessage.LoginResult.Success:
                            this.TryResolve<IUiSettings>();
                            // Only an explicit value of 1 enables VPN test mode; a null bag or any
                            // other value disables it.
                            VPNTest = settingsBag?.VPNTest == 1;
                            await OnLoginSuccessful(username);
                            break;
                        default:
                            this.Resolve<INotificationLayer>().Show(Resources.GenericFailureAndRetryMessage);
                            break;
                    }
                }     
                finally
                {
                    // Runs for every result and also when a branch throws, so the LoggingIn
                    // overlay shown by LoginAsync is cleared once an outcome has been handled.
                    await this.Resolve<IOverlayLayer>().Clear(Overlays.LoggingIn).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Shows a confirmation modal for an expired free account, backed by a refreshed
        /// pre-authenticated control-panel link. Confirming opens that link; cancelling does
        /// nothing further here.
        /// </summary>
        private void ShowExpiredAccountModal()
        {
            IUrls urls;
            ILogger logger;
            try
            {
              logger = this.Resolve<ILogger>();
              IUiHelper uiHelper = this.Resolve<IUiHelper>();
              urls = this.Resolve<IUrls>();

                // Only failures raised before DispatchAsync returns reach the catch below; errors
                // inside the dispatched lambda end up in its returned task.
                uiHelper.DispatchAsync(async () =>
                {
                    var expiredAccountModal = new ConfirmationModalViewModel()
                    {
                        HeadingText = Resources.FreeAccountExpiredHeading,
                        MessageText = Resources.FreeAccountExpiredMessage,
                        ConfirmButtonLabel = Resources.ViewPlans_AllCaps,
                        CancelButtonLabel = Resources.LogOut_AllCaps
                    };

                    // The using scope keeps the link refreshing only while the modal is open; the
                    // refresher is disposed after WaitForClose returns.
                    using (var refresher = new Core.Utilities.AutoRefreshingPreAuthedLink(urls.OpenGeneralControlPanel))
                    {
                        refresher.Start();
                        refresher.Reset();

                        logger.Log(AlertLevels.Debug, $"{nameof(LoginViewModel)}::ShowExpiredAccountModal: Showing unsupported OS version modal.");

                        IOverlayLayer overlays = this.Resolve<IOverlayLayer>();
                        await overlays.Show(Overlays.ConfirmationModal, expiredAccountModal);
                        await overlays.WaitForClose(Overlays.ConfirmationModal);

                        if (expiredAccountModal.Confirmed)
                        {
                            // refresher.Link is read after the modal closes, so it is the most
                            // recently refreshed link.
                            urls.TryOpenLink(refresher.Link);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                this.Resolve<ILogger>().Log(AlertLevels.Error, $"{nameof(LoginViewModel)}::ShowExpiredAccountModal threw an exception: {e.Message}");
            }
        }

        /// <summary>
        /// Any LoggedInMessage closes this screen, whatever its payload.
        /// </summary>
        private void HandleLoggedInMessage(LoggedInMessage msg)
        {
            OpenMainScreen();
        }
        #endregion

        #region Login/Logout

        private void Login()
        {
            LoginAsync();
        }

        private async Task<LoginResult> LoginAsync()
        {
            await this.Resolve<IOverlayLayer>().Show(Overlays.LoggingIn).ConfigureAwait(false);

            var retVal = await this.Resolve<IAccountService>().Login(
                (Username ?? string.Empty).ToLower(), 
                Password, 
                VPNTest ? APIHostname : null,
                VPNTest ? AllowConnectToCritical : false).ConfigureAwait(false);

            // On Failure the overlay is cleared here; other results leave it for
            // HandleLoginAttempt or OpenMainScreen to clear.
            if (retVal == LoginResult.Failure)
            {
                await this.Resolve<IOverlayLayer>().Clear(Overlays.LoggingIn).ConfigureAwait(false);
            }

            return retVal;
        }

        private async Task OnLoginSuccessful(string username)
        {
            // Storing the name lets the constructor prefill Username next time. If UI settings are
            // unavailable, this step is skipped.
            var uiSettings = this.TryResolve<IUiSettings>();
            if (uiSettings != null)
            {
                uiSettings.LastLoggedInUsername = username;
                uiSettings.ISShowWalkerScreen = false;
                uiSettings.Save();
            }

            // Clearing Password means the screen no longer holds the SecureString after a
            // successful login.
            Password = null;

            await OpenMainScreen();
        }
        private void OnLogout()
        {
            OpenLoginScreen();
        }
        #endregion

        #region Screen Management Methods
        private void OpenLoginScreen()
        {
            this.Resolve<ISecondaryLayer>().Show(this);
        }
        private async Task OpenMainScreen()
        {
            // Closes this screen on the secondary layer first, then clears the LoggingIn overlay,
            // which may already be gone.
            await this.Resolve<ISecondaryLayer>().Close(this).ConfigureAwait(false);
            await this.Resolve<IOverlayLayer>().Clear(Overlays.LoggingIn).ConfigureAwait(false);
        }
        #endregion

        #region Command Methods
        /// <summary>
        /// Starts with a built-in reset address, then asks the registry endpoint for the
        /// control_panel_forgot_password value. The completion handler opens whichever address
        /// results, and keeps the built-in one on error or cancellation.
        /// </summary>
        private void OpenResetPasswordPrompt()
        {
            string forgotPassswordUrl = "https://account.vpn.example/reset-password";
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadStringCompleted += (sender, e) =>
                    {
                        if(!e.Cancelled && e.Error == null)
                        {
                            JObject jresponse = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(e.Result);
                            forgotPassswordUrl = Newtonsoft.Json.Linq.Extensions.Value<string>(jresponse["control_panel_forgot_password"]); 
                        }
                        this.Resolve<IUrls>().TryOpenLink(new System.Uri(forgotPassswordUrl));
                    };
                    client.DownloadStringAsync(new System.Uri("https://api.vpn.example/registry"));
                }
            }
            catch(System.Exception e)
            {
                // Only synchronous failures while starting the request land here; they are logged
                // and the built-in address is opened.
                this.Resolve<Log.ILogger>().Log(AlertLevels.Informational, $"An error occured during password reset: {e}");
                this.Resolve<IUrls>().TryOpenLink(new System.Uri(forgotPassswordUrl));
            }

            
        }

        /// <summary>
        /// Shows a new ResetPasswordViewModel on the secondary layer; this is the method that the
        /// constructor's SingletonTask wraps.
        /// </summary>
        private Task OpenResetPasswordPromptAsync()
        {
            var resetPasswordVm = new ResetPasswordViewModel();
            return this.Resolve<ISecondaryLayer>().Show(resetPasswordVm);
        }

        private void OpenTrialSignUpLink()
        {
            var urLs = this.Resolve<IUrls>();
            // TryOpenLink reports failure through its return value, which is logged as a warning
            // rather than shown to the user.
            if (!urLs.TryOpenLink(urLs.TrialSignUpLink))
            {
                this.Resolve<ILogger>().Log(AlertLevels.Warning, "Could not open trial-sign-up link");
            }
        }

        #endregion

    }
}
