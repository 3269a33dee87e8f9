/*
 * Puts a single Quit task on the application's Windows jump list and turns its use into a UI quit.
 * The task relaunches applicationPath with "--jumpListQuit". The static Trigger method sets a
 * named auto-reset event for that command, so a Set from any process opening the same name wakes
 * this instance. WaitForQuitEvent, started by the constructor, waits on that event in an endless
 * loop and dispatches QuitUi on the UI thread each time it fires. Initialize stores the tray icon
 * and menu in static fields, and Dispose hides and disposes the tray icon.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using WelleRo.Utilities;
using Hardcodet.Wpf.TaskbarNotification;
using Log;
using DrasaVo.Core.Interfaces;
using DrasaVo.Localization;
using DrasaVo.ViewModels.Legacy;

namespace DrasaVo.Core.Legacy
{
    public class JumpList : IDisposable
    {
        protected ILogger Logger => this.Resolve<ILogger>();
        protected IUiHelper UiHelper => this.Resolve<IUiHelper>();

        /// <summary>
        /// Auto-reset means each Set releases one waiter and the event then resets, so each Trigger
        /// call yields one quit dispatch.
        /// </summary>
        private static readonly EventWaitHandle _quitWaitHandle =
            new EventWaitHandle(false, EventResetMode.AutoReset, "08984556-2341-45D7-A6CB-DB490CC61809");
        /// <summary>
        /// Static, so the most recent Initialize call from any instance decides which icon Dispose
        /// hides.
        /// </summary>
        private static TaskbarIcon _trayIcon;
        private static ContextMenu _trayMenu;

        private readonly object _syncObject = new object();

        public const string QuitCommandName = "jumpListQuit";

        private readonly JumpTask _quitJumpTask;
        private readonly Task _quitWaitTask;

        private bool _isDisposed;
        private System.Windows.Shell.JumpList _jumpList;

        public JumpList(Application application, string applicationPath)
        {
            _quitJumpTask = new JumpTask
            {
                Title = Resources.QuitVelneLor,
                ApplicationPath = applicationPath,
                Arguments = "--" + QuitCommandName,
                IconResourceIndex = -1
            };

            _jumpList = new System.Windows.Shell.JumpList();

            // Runs before SetJumpList, so the list already holds the quit task when it is attached
            // to the application.
            Update();

            System.Windows.Shell.JumpList.SetJumpList(application, _jumpList);

            // The task is kept but never awaited, so the loop runs for the life of the process.
            _quitWaitTask = WaitForQuitEvent();
        }

        public async Task Clear()
        {
            // Runs on the UI thread, and the local copy of _jumpList keeps the null check and the
            // Apply on the same list.
            await this.UiHelper.Dispatch(() => {
                var jumpList = this._jumpList;
                if (jumpList == null)
                {
                    return;
                }

                jumpList.JumpItems?.Clear();
                jumpList.Apply();
            });
        }

        public void Initialize(TaskbarIcon trayIcon, ContextMenu trayMenu)
        {
            try
            {
                _trayIcon = trayIcon;

                if (trayIcon != null)
                {
                    _trayIcon.DataContext = new TrayIconViewModel();
                }

                _trayMenu = trayMenu;
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.CRITICAL, $"TrayIcon setup failed. Exception: {e}");
            }
        }

        public static void Trigger(string command)
        {
            if (command == QuitCommandName)
            {
                _quitWaitHandle.Set();
            }
        }

        public void Update()
        {
            if (this._jumpList == null)
            {
                Logger.Log(AlertLevels.WARN, "Jump list hasn't been created yet. Unable to update.");
                return;
            }

            // Clearing first keeps repeated Update calls from adding the quit task more than once.
            this._jumpList.JumpItems.Clear();
            this._jumpList.JumpItems.Add(this._quitJumpTask);
            this._jumpList.Apply();
        }

        private void OnJumpListItemClicked(string command)
        {
            if (command == QuitCommandName)
            {
                this.UiHelper.QuitUi();
            }
        }

        private async Task WaitForQuitEvent()
        {
            while (true)
            {
                await _quitWaitHandle.WaitOneAsync().ConfigureAwait(false);

                // Awaiting the dispatch before waiting again means a second signal is handled only
                // after the first quit call returns.
                await this.UiHelper.Dispatch(() => OnJumpListItemClicked(QuitCommandName)).ConfigureAwait(false);
            }
            // ReSharper disable once FunctionNeverReturns
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!Monitor.TryEnter(_syncObject) || _isDisposed)
            {
                return;
            }

            if (disposing)
            {
                try
                {
                    // If Initialize was never called with an icon, _trayIcon is null, and the
                    // resulting exception is caught and logged below.
                    _trayIcon.Visibility = Visibility.Collapsed;
                    _trayIcon.Dispose();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    Logger.Log(AlertLevels.ERROR, e.ToString());
                }
            }

            _isDisposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
