/*
 * Shows and hides the connecting and disconnecting overlays for the connection screen. Start and
 * end messages for connect and disconnect are registered in the constructor, and each one shows or
 * clears the matching overlay when it arrives. The constructor also starts a loop that rereads the
 * connection service's status every 15 seconds and shows or clears the same overlays, so the
 * overlay layer catches up with the real state even if a message was missed. The control also
 * exposes a command that switches the main view to the server list.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using Catel.MVVM;
using CybeDex.Enums;
using WelleRo.Utilities;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Messages;
using DrasaVo.ViewModels;

namespace DrasaVo.Views.Connection
{
    using Overlays = DrasaVo.Core.Interfaces.Overlays;

    class ConnectionScreen : Control
    {
        /// <summary>
        /// Backing store for SelectServerCommand. The constructor fills it, and a template can bind
        /// to it.
        /// </summary>
        public static readonly DependencyProperty SelectServerCommandProperty =
            DependencyProperty.Register("SelectServerCommand", typeof(ICommand), typeof(ConnectionScreen));

        public ConnectionScreen()
        {
            // The null-conditional call means the command does nothing when no IMainViewSwitcher
            // can be resolved.
            SelectServerCommand = new Command(() =>
            {
                this.ResolveOrDefault<IMainViewSwitcher>()?.SetSelectedView(MainView.Servers);
            });

            Catel.Messaging.MessageBase<ConnectEndedMessage, object>.Register(this, HandleConnectEndedMessage, null);
            Catel.Messaging.MessageBase<ConnectStartedMessage, object>.Register(this, HandleConnectStartedMessage, null);

            Catel.Messaging.MessageBase<DisconnectEndedMessage, object>.Register(this, HandleDisconnectEndedMessage, null);
            Catel.Messaging.MessageBase<DisconnectStartedMessage, object>.Register(this, HandleDisconnectStartedMessage, null);

            // Started without awaiting and with CancellationToken.None, so the token never stops
            // the loop; only the exceptions handled in ResyncOverlaysPeriodically end it.
            this.ResyncOverlaysPeriodically(TimeSpan.FromSeconds(15), CancellationToken.None);
        }

        public ICommand SelectServerCommand
        {
            get { return (ICommand)GetValue(SelectServerCommandProperty); }
            set { SetValue(SelectServerCommandProperty, value); }
        }

        private void HandleConnectEndedMessage(ConnectEndedMessage a)
        {
            this.Resolve<Log.ILogger>().Log(Log.AlertLevels.Info, "Clearing connecting overlay on connect end");
            this.Resolve<IOverlayLayer>().Clear(Overlays.Connecting);
        }

        private void HandleConnectStartedMessage(ConnectStartedMessage a)
        {
            this.Resolve<Log.ILogger>().Log(Log.AlertLevels.Info, "Showing connecting overlay on connect start");
            // Show receives the DataContext as the view model, and that read happens inside the UI
            // helper's dispatch; a DataContext that is not an IConnectionViewModel passes null.
            this.Resolve<IUiHelper>().DispatchAsync(() =>
                this.Resolve<IOverlayLayer>().Show(Overlays.Connecting, this.DataContext as IConnectionViewModel));
        }

        private void HandleDisconnectEndedMessage(DisconnectEndedMessage a)
        {
            this.Resolve<Log.ILogger>().Log(Log.AlertLevels.Info, "Clearing disconnecting overlay on disconnect end");
            this.Resolve<IOverlayLayer>().Clear(Overlays.Disconnecting);
        }

        private void HandleDisconnectStartedMessage(DisconnectStartedMessage a)
        {
            this.Resolve<Log.ILogger>().Log(Log.AlertLevels.Info, "Showing disconnecting overlay on disconnect start");
            this.Resolve<IOverlayLayer>().Show(Overlays.Disconnecting);
        }

        private async Task ResyncOverlays()
        {
            var connectionService = this.ResolveOrDefault<IConnectionService>();
            var overlays = this.Resolve<IOverlayLayer>();
            // Connecting and Reconnecting share the connecting overlay. Example: after a missed
            // ConnectEndedMessage, a later status other than the three named here falls to the
            // default branch, so the stale overlay lasts about one 15 second wait at most.
            switch (connectionService.ConnectionState.Status)
            {
                case ConnectionStatus.Connecting:
                case ConnectionStatus.Reconnecting:
                    await this.Resolve<IUiHelper>().DispatchAsync(async () =>
                    {
                        var viewModel = this.DataContext as IConnectionViewModel;
                        await overlays.Show(Overlays.Connecting, viewModel);
                    });
                    break;

                case ConnectionStatus.Disconnecting:
                    await overlays.Show(Overlays.Disconnecting);
                    break;
                default:
                    // Both clears start at once and the method waits for the two to finish; this
                    // runs on every cycle while the status stays in the default case.
                    await Task.WhenAll(
                        overlays.Clear(Overlays.Connecting),
                        overlays.Clear(Overlays.Disconnecting)
                    );
                    break;
            }
        }

        /// <summary>
        /// A resync runs before the first delay, so the overlays are set once right at
        /// construction.
        /// </summary>
        private async Task ResyncOverlaysPeriodically(TimeSpan wait, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // ObjectDisposedException or OperationCanceledException ends the loop quietly; any
                // other exception leaves the method and faults its task.
                try {
                    await this.ResyncOverlays();
                    await Task.Delay(wait, token);
                }
                catch(ObjectDisposedException)
                {
                    break;
                }
                catch(OperationCanceledException)
                {
                    break;
                }
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new FrameworkElementAutomationPeer(this);
        }
    }
}
