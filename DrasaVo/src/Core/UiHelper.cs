/*
 * Gives the WPF layer its UI-thread dispatching, visual-tree and focus queries, window display,
 * and the quit flow. The Dispatch overloads marshal work through the resolved IDispatcherService,
 * and the DispatchAsync overloads build on them by also awaiting the task the delegate returns on
 * the UI thread. QuitUi decides from the kill switch settings and the connection status whether to
 * ask first. It uses ShowQuitPrompt, which brings up the main window and a confirmation overlay,
 * then disconnects and calls TerminateApp. IsApplicationActive compares each open window's handle
 * with the system foreground window.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Catel.Services;
using WelleRo.Utilities;
using CybeDex.Enums;
using Log;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Localization;
using WelleRo.TeltaLix.Enums;
using DrasaVo.ViewModels;

namespace DrasaVo.Core
{
    public class UiHelper : IUiHelper
    {
        public async Task Dispatch(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var dispatcherService = this.Resolve<IDispatcherService>();
            await dispatcherService.InvokeAsync(action);
        }

        public Task<T> Dispatch<T>(Func<T> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var dispatcherService = this.Resolve<IDispatcherService>();
            return dispatcherService.InvokeAsync(action);
        }

        public async Task DispatchAsync(Func<Task> action)
        {
            // Dispatch(action) binds to the generic overload with T = Task, so the first await
            // yields the Task created on the UI thread and the second waits for that work to
            // finish; ConfigureAwait(false) lets the continuations run off the UI thread.
            await (await Dispatch(action).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public async Task<T> DispatchAsync<T>(Func<Task<T>> action)
        {
            var result = await Dispatch(action).ConfigureAwait(false);

            // A delegate that returns a null task yields default(T) instead of failing on the
            // await.
            return result == null ? default(T) : await result.ConfigureAwait(false);
        }

        /// <summary>
        /// The search starts at the parent, so the reference itself never matches. It stops at the
        /// first parent that is neither Visual nor Visual3D, so ancestors reachable only through
        /// the logical tree are not found and null is returned.
        /// </summary>
        public T GetFirstAncestor<T>(DependencyObject reference) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(reference);
            while (parent != null && (parent is System.Windows.Media.Visual || parent is Visual3D))
            {
                if (parent is T)
                {
                    return parent as T;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        public bool IsApplicationActive()
        {
            // True only when one of this application's windows is the system foreground window; a
            // visible window behind another program does not count.
            return Application.Current.Windows.OfType<Window>().Any(IsActive);
        }

        public bool IsApplicationWindowShown()
        {
            var window = Application.Current.MainWindow;
            return window != null && window.IsActive && window.Visibility == Visibility.Visible;
        }

        public bool IsCurrentThreadUIthread()
        {
            try
            {
                // A missing Application, MainWindow or Dispatcher makes the comparison false.
                // Reading MainWindow from a thread that does not own the Application throws
                // InvalidOperationException, which is treated as not the UI thread.
                return Application.Current?.MainWindow?.Dispatcher?.Thread == Thread.CurrentThread;
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
        }

        public async Task QuitUi()
        {
            var logger = this.Resolve<ILogger>();
            var connectionService = this.ResolveOrDefault<IConnectionService>();
            var settings = this.ResolveOrDefault<ISimpleSettingsService>();

            // Quitting is the default; a prompt is shown only in the two cases below.
            var shouldApplicationQuit = true;
            // An always-on kill switch takes precedence over the connection-state check. The body
            // changes with the state: disconnected uses the plain kill-switch text, any other
            // status uses the connected text, with the LAN variant when LAN traffic blocking is
            // on.
            if (settings != null && settings.KillSwitchIsEnabled && settings.KillSwitchMode == KillSwitchModeEnum.AlwaysOn)
            {
                var messageText = Resources.ConfirmQuitModal_Body_Disconnected_KillSwitch;
                if (connectionService != null)
                {
                    if (connectionService.ConnectionState.Status != ConnectionStatus.Disconnected)
                    {
                        messageText = settings.KillLanTrafficIsEnabled ?
                            Resources.ConfirmQuitModal_Body_Connected_KillSwitchAndLan :
                            Resources.ConfirmQuitModal_Body_Connected_KillSwitch;
                    }
                }

                shouldApplicationQuit = await ShowQuitPrompt(Resources.ConfirmQuitModal_Title_KillSwitchActive, messageText);
            }
            else if (connectionService != null)
            {
                // Without an always-on kill switch, only an in-progress connection asks for
                // confirmation; connected or disconnected quits straight away.
                switch (connectionService.ConnectionState.Status)
                {
                    case ConnectionStatus.Authenticating:
                    case ConnectionStatus.Connecting:
                        shouldApplicationQuit = await ShowQuitPrompt(Resources.Alert, Resources.QuittingPromptDescription);
                        break;
                    default:
                        break;
                }
            }

            if (shouldApplicationQuit)
            {
                logger.Log(AlertLevels.Warn, "Terminating application");

                // Any exception, including one from resolving the connection service, is logged
                // and termination still goes ahead. The infinite timeout means the disconnect is
                // awaited with no time limit.
                try
                {
                    this.Resolve<ILogger>().Log(AlertLevels.Info, $"QuitUi calling disconnect");
                    await this.Resolve<IConnectionService>().TryDisconnect(FenlatecDisconnectCause.ApplicationExit, CancellationToken.None, Timeout.InfiniteTimeSpan);
                }
                catch (Exception e)
                {
                    this.Resolve<ILogger>().Log(AlertLevels.Error, $"Error encountered while trying to disconnect in {nameof(QuitUi)}: {e}");
                }

                TerminateApp();
            }
        }

        private async Task<bool> ShowQuitPrompt(string headingText, string messageText)
        {
            // With no overlay layer registered the prompt is skipped and quitting counts as
            // confirmed.
            bool quitConfirmed = true;
            await ShowApplicationWindow();

            var overlayService = this.ResolveOrDefault<IOverlayLayer>();
            if (overlayService != null)
            {
                var viewModel = new ConfirmationModalViewModel
                {
                    HeadingText = headingText,
                    MessageText = messageText,
                    ConfirmButtonLabel = Resources.Quit_AllCaps,
                    CancelButtonLabel = Resources.Cancel_AllCaps
                };

                // The modal is shown, then closing is awaited, and only after that is Confirmed
                // read from the view model the modal updated.
                await overlayService.Show(Overlays.ConfirmationModal, viewModel).ConfigureAwait(false);
                await overlayService.WaitForClose(Overlays.ConfirmationModal).ConfigureAwait(false);

                quitConfirmed = viewModel.Confirmed;
            }

            return quitConfirmed;
        }

        public Task ShowApplicationWindow()
        {
            // Runs on the UI thread. If the current main window is null or of another type, a new
            // MainWindow is created and made the application's main window. Setting Normal
            // restores a minimized window before Activate brings it forward.
            return Dispatch(() =>
            {
                var window = Application.Current.MainWindow;
                if (!(window is MainWindow))
                {
                    window = new MainWindow();
                    Application.Current.MainWindow = window;
                }

                window.Show();
                window.WindowState = WindowState.Normal;
                window.Activate();
            });
        }

        public void TerminateApp()
        {
            var logger = this.Resolve<ILogger>();
            // Shutdown is dispatched through the dispatcher service when one is registered;
            // otherwise it is called directly on the current thread.
            IDispatcherService dispatcherService = this.ResolveOrDefault<IDispatcherService>();
            if (dispatcherService != null)
            {
                dispatcherService.Invoke(Application.Current.Shutdown, true);
                return;
            }
            logger.Log(AlertLevels.Warn, "Dispatcher was null when a shutdown was attempted. Hoping the current thread is the main thread.");
            Application.Current.Shutdown();
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        private static bool IsActive(Window wnd)
        {
            return wnd != null && GetForegroundWindow() == new WindowInteropHelper(wnd).Handle;
        }
    }
}
