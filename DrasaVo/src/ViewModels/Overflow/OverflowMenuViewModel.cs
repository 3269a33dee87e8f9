/*
 * Backs the overflow menu. It tracks login state and update availability for binding, and exposes
 * commands that open the about, account and support screens, open the blog link, install an
 * update, log in and log out. Login state is set at construction and in Open, and logged-in and
 * logged-out messages keep it current. Opening and closing the menu is done by sending messages.
 * Logout first asks for confirmation while the connection service reports connected or connecting;
 * on success it uses the same login-screen path as the Login command.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Catel.Data;
using Catel.MVVM;
using Catel.Windows;
using WelleRo.Threading;
using WelleRo.Utilities;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Localization;
using DrasaVo.Messages;
using DrasaVo.ViewModels.Layers;
using DrasaVo.ViewModels.Onboarding;
using CybeDex.Structs;
using Command = Catel.MVVM.Command;

namespace DrasaVo.ViewModels.Overflow
{
    public class OverflowMenuViewModel : FenlatecViewModel, IOverflow
    {
        public static readonly PropertyData IsOverflowMenuOpenProperty = RegisterProperty(nameof(IsOverflowMenuOpen), typeof(bool));
        public static readonly PropertyData IsLoggedInProperty = RegisterProperty(nameof(IsLoggedIn), typeof(bool));
        public static readonly PropertyData UpdateServiceProperty = RegisterProperty(nameof(UpdateService), typeof(IUpdateService));
        public static readonly PropertyData IsUpdateAvailableProperty = RegisterProperty(nameof(IsUpdateAvailable), typeof(bool));

        /// <summary>
        /// Created once and shown again on every about request, unlike the account and support
        /// screens, which get a new view model each time.
        /// </summary>
        private readonly AboutScreenViewModel _aboutScreenVm;
        /// <summary>
        /// Each screen-opening command runs its async open method through one of these
        /// SingletonTask instances instead of calling it directly.
        /// </summary>
        private SingletonTask _showAboutScreenTask;
        private SingletonTask _showAccountScreenTask;
        private SingletonTask _showSupportScreenTask;

        /// <summary>
        /// This is a Catel model property. IsUpdateAvailable is filled from the service's property
        /// of the same name through ViewModelToModel, which is why it has no setter. It is null if
        /// no IUpdateService is registered.
        /// </summary>
        [Model]
        private IUpdateService UpdateService
        {
            get => GetValue<IUpdateService>(UpdateServiceProperty);
            set => SetValue(UpdateServiceProperty, value);
        }

        [ViewModelToModel("UpdateService")]
        public bool IsUpdateAvailable
        {
            get => GetValue<bool>(IsUpdateAvailableProperty);
        }

        public bool IsOverflowMenuOpen
        {
            get => GetValue<bool>(IsOverflowMenuOpenProperty);
            set => SetValue(IsOverflowMenuOpenProperty, value);
        }

        public bool IsLoggedIn
        {
            get => GetValue<bool>(IsLoggedInProperty);
            set => SetValue(IsLoggedInProperty, value);
        }

        public ICommand CloseCommand { get; }
        public ICommand InstallUpdateCommand { get; }
        public ICommand LaunchAboutScreenCommand { get; }
        public ICommand LaunchAccountScreenCommand { get; }
        public ICommand LaunchBlogCommand { get; }
        public ICommand LaunchSupportScreenCommand { get; }
        public ICommand LogoutCommand { get; }
        public ICommand LoginCommand { get; }

        public OverflowMenuViewModel()
        {
            _aboutScreenVm = new AboutScreenViewModel();

            _showAboutScreenTask = new SingletonTask(OpenAboutScreenAsync);
            _showAccountScreenTask = new SingletonTask(OpenAccountScreenAsync);
            _showSupportScreenTask = new SingletonTask(OpenSupportScreenAsync);

            CloseCommand = new Command(Close);
            InstallUpdateCommand = new Command(InstallUpdate);
            LaunchBlogCommand = new Command(OpenBlog);
            LaunchAboutScreenCommand = new Command(OpenAboutScreen);
            LaunchAccountScreenCommand = new Command(OpenAccountScreen);
            LaunchSupportScreenCommand = new Command(OpenSupportScreen);
            LogoutCommand = new TaskCommand(Logout);
            LoginCommand = new TaskCommand(Login);
            // The initial login state is whether the account service reports a non-empty current
            // user. A missing service counts as logged out.
            IsLoggedIn = !string.IsNullOrEmpty(this.ResolveOrDefault<IAccountService>()?.CurrentUser);

            LoggedOutMessage.Register(this, HandleLoggedOutMessage);
            LoggedInMessage.Register(this, HandleLoggedInMessage);

            UpdateService = this.ResolveOrDefault<IUpdateService>();
        }

        protected override void Dispose(bool isDisposing)
        {
            if (IsDisposed)
                return;

            base.Dispose(isDisposing);
            if (isDisposing)
            {
                LoggedOutMessage.Unregister(this, HandleLoggedOutMessage);
                LoggedInMessage.Unregister(this, HandleLoggedInMessage);
            }
        }

        /// <summary>
        /// The message contents are not used; the flag simply follows whichever login or logout
        /// message arrived last.
        /// </summary>
        private void HandleLoggedInMessage(LoggedInMessage msg)
        {
            IsLoggedIn = true;
        }

        private void HandleLoggedOutMessage(LoggedOutMessage msg)
        {
            IsLoggedIn = false;
        }

        private Task Login()
        {
            return OpenLoginScreenAndCloseOverflowMenu();
        }

        private async Task Logout()
        {
            var logger = this.Resolve<Log.ILogger>();
            var overlay = this.Resolve<IOverlayLayer>();

            var isSuccessful = false;
            // Connecting counts the same as Connected, so logging out during a connection attempt
            // also asks for confirmation.
            if (Resolve<IConnectionService>().ConnectionState.Status == CybeDex.Enums.ConnectionStatus.Connected ||
                Resolve<IConnectionService>().ConnectionState.Status == CybeDex.Enums.ConnectionStatus.Connecting)
            {
                var cancelResult = await ShowLogOutWhileConnectedModal(overlay);
                // Any result other than Logout is treated as a cancel: the prompt overlay is
                // cleared and the method returns without logging out or closing the menu.
                if (cancelResult == LogoutWhileConnectedPromptViewModel.LogoutWhileConnectedPromptResult.Logout)
                {
                    logger.Log(Log.AlertLevels.Info, $"Attempting to logout from overflow menu after prompt. User confirmed disconnect and log out. ({cancelResult})");
                    // After ConfigureAwait(false), the rest of this method may run off the UI
                    // thread, including the navigation and notification calls below.
                    isSuccessful = await Resolve<IAccountService>().Logout().ConfigureAwait(false);
                }
                else
                {
                    logger.Log(Log.AlertLevels.Info, $"Logging out was cancelled by user from prompt modal. ({cancelResult})");
                    await overlay.Clear(Core.Interfaces.Overlays.LogoutWhileConnected).ConfigureAwait(false);
                    return;
                }
            }
            else
            {
                logger.Log(Log.AlertLevels.Info, "Attempting to logout from overflow menu");
                isSuccessful = await Resolve<IAccountService>().Logout().ConfigureAwait(false);
            }

            if (isSuccessful)
            {
                logger.Log(Log.AlertLevels.Info, "Successfully logged out from overflow menu");
                // The returned task is not awaited, so Logout completes once navigation has
                // started rather than when the login screen closes.
                OpenLoginScreenAndCloseOverflowMenu();
            }
            else
            {
                logger.Log(Log.AlertLevels.Error, "Failed to logout from overflow menu");
                // On failure the menu stays open and a generic retry message is shown.
                Resolve<INotificationLayer>().Show(Resources.GenericFailureAndRetryMessage);
            }
        }

        /// <summary>
        /// Returns only after the prompt raises Completed, then reads the user's choice from the
        /// prompt's Result.
        /// </summary>
        private async Task<LogoutWhileConnectedPromptViewModel.LogoutWhileConnectedPromptResult> ShowLogOutWhileConnectedModal(IOverlayLayer overlayLayer)
        {
            var viewModel = new LogoutWhileConnectedPromptViewModel();
            var waiter = new AsyncEventWaiter();
            try
            {
                // Subscribing before Show means a completion raised while the overlay is being
                // shown is not missed. The finally removes the handler even if Show or the wait
                // throws.
                viewModel.Completed += waiter.SignalHandler;
                await overlayLayer.Show(Core.Interfaces.Overlays.LogoutWhileConnected, viewModel).ConfigureAwait(false);
                // With an infinite timeout and no cancellation, this waits until the user answers
                // the prompt.
                await waiter.WaitAsync(Timeout.InfiniteTimeSpan, CancellationToken.None);
            }
            finally
            {
                viewModel.Completed -= waiter.SignalHandler;
            }

            return viewModel.Result;
        }

        private void OpenAboutScreen()
        {
            _showAboutScreenTask.Execute();
        }

        private Task OpenAboutScreenAsync()
        {
            return Resolve<ISecondaryLayer>().Show(_aboutScreenVm);
        }

        private void OpenAccountScreen()
        {
            _showAccountScreenTask.Execute();
        }

        private async Task OpenAccountScreenAsync()
        {
            // The view model is disposed only after Show's task completes. This releases its
            // message subscriptions and its link refresher once the screen is finished.
            using(var vm = new AccountScreenViewModel())
            {
                await Resolve<ISecondaryLayer>().Show(vm);
            }
        }

        private async Task OpenLoginScreenAndCloseOverflowMenu()
        {
            // Walker
            var uiSettings = TryResolve<IUiSettings>();
            // A missing IUiSettings registration falls back to the normal login screen.
            if(uiSettings != null && uiSettings.ISShowWalkerScreen)
            {
                Resolve<IModalOverlayHelper>().ShowWalkerModal();
                Close();
            }
            else
            {
                // Show is started before Close, so the login screen is requested first. The menu
                // close message goes out at once, and only then is the screen's task awaited.
                var task = Resolve<ISecondaryLayer>().Show<Onboarding.ILoginViewModel>();
                Close();
                await task.ConfigureAwait(false);
            }
        }

        private void InstallUpdate()
        {
            UpdateService.InstallUpdate();
        }

        private void OpenBlog()
        {
            var urls = this.Resolve<IUrls>();
            // A successful open returns early. Only a failed open is logged, and nothing is shown
            // to the user.
            if (urls.TryOpenLink(urls.WebsiteBlogLink))
                return;

            Resolve<Log.ILogger>().Log(Log.AlertLevels.Error, "Could not open blog link");
        }

        private void OpenSupportScreen()
        {
            _showSupportScreenTask.Execute();
        }

        private Task OpenSupportScreenAsync()
        {
            // A new support view model is created for every request and is not disposed here.
            return Resolve<ISecondaryLayer>().Show(new SupportScreenViewModel());
        }

        public void Close()
        {
            // Closing works only through this message; whatever handles OverflowMenuCloseMessage
            // does the actual closing.
            OverflowMenuCloseMessage.SendWith();
        }

        public void Open()
        {
            // Login state is re-read on every open, so the menu reflects the account service at
            // that moment regardless of which login or logout messages arrived.
            IsLoggedIn = !string.IsNullOrEmpty(this.ResolveOrDefault<IAccountService>()?.CurrentUser);
            OverflowMenuOpenMessage.SendWith();
        }
    }
}
