/*
 * A control that holds which main view is selected and refreshes application state on each change.
 * Selecting Servers refreshes the server list and then pings the servers. Selecting Connection
 * clears the in-memory dismissed alerts, refreshes system state and refreshes servers. Both server
 * steps are gated on the connection status. SetSelectedView and a ConnectToServerStartedMessage
 * switch the view from any thread through the dispatcher, and initialization waits up to one
 * minute for the services manager before a first server refresh.
 */
using Catel.IoC;
using Catel.Messaging;
using System;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using WelleRo.Utilities;
using Log;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Messages;
using WelleRo.Threading;
using WelleRo;
using DrasaVo.ViewModels;
using CybeDex.Enums;

namespace DrasaVo.Views.Layers
{
    internal class MainScreen : Control, IMainViewSwitcher
    {
        /// <summary>
        /// Defaults to Connection; WPF raises no change for a default value, so the Connection
        /// branch does not run at startup, and setting the view that is already selected raises
        /// nothing either.
        /// </summary>
        public static readonly DependencyProperty SelectedViewProperty =
            DependencyProperty.Register("SelectedView", typeof(MainView), typeof(MainScreen),
                                        new PropertyMetadata(MainView.Connection, HandleSelectedViewChanged));

        public MainScreen()
        {
            ConnectToServerStartedMessage.Register(this, HandleConnectToServerStartedMessageMessage);
        }

        public MainView SelectedView
        {
            get { return (MainView) GetValue(SelectedViewProperty); }
            set { SetValue(SelectedViewProperty, value); }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            var logger = this.ResolveOrDefault<ILogger>();

            // The continuation is scheduled on the current synchronization context, so it runs on
            // the UI thread. Any non-faulted outcome, including a cancelled wait, refreshes; a
            // one-minute timeout arrives as a TimeoutException base exception and is logged as a
            // warning, not thrown.
            this.Resolve<IServicesManager>().WaitForInitialization().WithTimeout(TimeSpan.FromMinutes(1.0))
                .ContinueWith(t =>
                    {
                        if (!t.IsFaulted)
                        {
                            this.ResolveOrDefault<IServersService>()?.TryRefreshServers();
                            return;
                        }

                        var baseException = t.Exception?.GetBaseException();
                        logger?.Log(AlertLevels.Warning,
                            baseException is TimeoutException
                                ? "ServersService initialization timed out"
                                : $"Unexpected error while waiting for ServicesService initialization: {baseException}");
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Static callback declared async void, so the property setter returns at the first await
        /// and exceptions from the helpers go to the synchronization context instead of the setter.
        /// Within a branch the steps run in order; values other than Servers and Connection do
        /// nothing.
        /// </summary>
        private static async void HandleSelectedViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var mainScreen = d as MainScreen;
            if (mainScreen == null)
            {
                return;
            }

            if (e.NewValue is MainView)
            {
                var mainView = (MainView) e.NewValue;
                if (mainView == MainView.Servers)
                {
                    await mainScreen.TryUpdateServers();

                    // Wait a bit for the UI to assimilate the servers being updated
                    await mainScreen.TryPingServers(TimeSpan.FromSeconds(2.5));
                }
                else if (mainView == MainView.Connection)
                {
                    // Cleared on every switch to Connection, before the system state refresh
                    // starts.
                    ConnectionViewModel.InMemoryDismissedAllerts = "";
                    await mainScreen.TryRefreshSystemState();
                    await mainScreen.TryUpdateServers();
                }
            }
        }

        private async Task TryUpdateServers()
        {
            // Refreshes only when the status is none of CONNECTED, CONNECTING or DISCONNECTING;
            // any other status, such as DISCONNECTED, lets a refresh with a one-minute timeout
            // through.
            var connectionSvc = Catel.IoC.ServiceLocator.Default.Resolve<IConnectionService>();
            var status        = connectionSvc.ConnectionState.Status;

            // Faster and more reliable to ensure we're not connected than check for connection
            if (connectionSvc != null && status != ConnectionStatus.CONNECTED && status != ConnectionStatus.CONNECTING && status != ConnectionStatus.DISCONNECTING)
            {
                // A missing IServersService is logged as an error and the method returns instead
                // of throwing.
                var serversService = this.ResolveOrDefault<IServersService>();
                if (serversService == null)
                {
                    this.ResolveOrDefault<ILogger>()
                        ?.Log(AlertLevels.Error, "Could not refresh servers when switching screens because " +
                                                 "no IServersService was registered");
                    return;
                }

                await serversService.TryRefreshServers(TimeSpan.FromMinutes(1), CancellationToken.None).ConfigureAwait(false);
            }
        }

        private void HandleConnectToServerStartedMessageMessage(ConnectToServerStartedMessage a)
        {
            // Dispatcher.Invoke blocks the sending thread until the view is set on the UI thread,
            // which also runs the change callback up to its first await.
            this.Dispatcher.Invoke(() => SelectedView = MainView.Connection);
        }
        
        private async Task TryRefreshSystemState()
        {
            var systemAlertService =
                this.ResolveOrDefault<ISystemAlertService>();
            if (systemAlertService == null)
            {
                this.ResolveOrDefault<ILogger>()
                    ?.Log(AlertLevels.Error, "Could not refresh system state on connection screen because " +
                                             "no ISystemAlertService was registered");
                return;
            }
            await systemAlertService.TryRefreshSystemState().ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike TryUpdateServers, this pings only when the status is exactly DISCONNECTED. The
        /// delay awaits with ConfigureAwait(false), so the code after it may run on a thread-pool
        /// thread and must not touch UI elements directly.
        /// </summary>
        private async Task TryPingServers(TimeSpan? delay = null)
        {
            if (delay != null)
            {
                await Task.Delay(delay.Value).ConfigureAwait(false);
            }

            var connectionSvc = Catel.IoC.ServiceLocator.Default.Resolve<IConnectionService>();
            var status        = connectionSvc.ConnectionState.Status;
            
            // Faster and more reliable to ensure we're not connected than check for disconnected
            if (connectionSvc != null && status == ConnectionStatus.DISCONNECTED)
            {
                var serversService = this.ResolveOrDefault<IServersService>();
                if (serversService == null)
                {
                    this.ResolveOrDefault<ILogger>()
                        ?.Log(AlertLevels.Error, "Could not ping servers when opening server screen because " +
                                                 "no IServersService was registered");
                    return;
                }
                await serversService.TryPingCurrentServers().ConfigureAwait(false);
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new FrameworkElementAutomationPeer(this);
        }

        /// <summary>
        /// IMainViewSwitcher entry point for background threads: it marshals the set through
        /// Dispatcher.Invoke and blocks until it is done.
        /// </summary>
        public void SetSelectedView(MainView view)
        {
            Dispatcher.Invoke(() => SelectedView = view);
        }
    }
}
