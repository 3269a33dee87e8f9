using System;
using System.Windows.Media.Imaging;
using Catel.IoC;
using CybeDex.Enums;
using Log;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Localization;
using DrasaVo.ToastLib;

namespace DrasaVo.Core
{
    /// <summary>
    /// The toast helper is used to interact with the toast library.
    /// </summary>
    public class ToastHelper
    {
        /// <summary>
        /// Created on first access with the preferred culture at that moment. Later culture changes
        /// do not reach this instance. It is only accessed inside the dispatched callback.
        /// </summary>
        private static ToastManager _manager;
        private static ToastManager Manager
        {
            get
            {
                if (_manager == null)
                {
                    _manager = new ToastManager(ServiceLocator.Default.ResolveType<Catel.Services.ILanguageService>().PreferredCulture);
                }
                return _manager;
            }
        }

        /// <summary>
        /// Creates and displays a desktop notification.
        /// </summary>
        /// <param name="notificationText">The text to display in bold at the top of the notification.</param>
        /// <param name="notificationBody">The text to display immediately below the text.</param>
        /// <param name="buttonType">The type of button to display in the toast. None will not display a button, the others are named self-explanatorily.</param>
        /// <param name="length">The amount of time to display the toast. From a UX perspective this should be session length for important indicators, and 5 seconds for less relevant toasts that would be needlessly spammy if they remained. The enum is set up to represent seconds, so that's what is used in the Length property.</param>
        /// <param name="toastIcon">The icon to use in the toast. Typically "Information" if the problem is temporary, or "Warning" if some action is required to resolve the issue.</param>
        /// <param name="isConnectionError">Indicates whether the toast must show even if it otherwise would not. This is typically the case for important circumstances that affect internet access, such as a forceful disconnect.</param>
        /// <param name="clickAction">Action to be performed when the toast itself is clicked.</param>
        /// <param name="cleanupAction">Action to be performed when the toast times out or is closed.</param>
        public static void ShowToast(string notificationText, string notificationBody, ToastButton buttonType, ToastLength length, ToastIconType toastIcon, bool isConnectionError = false, Action clickAction = null, Action cleanupAction = null)
        {
            ILogger logger = ServiceLocator.Default.ResolveType<ILogger>();
            ISimpleSettingsService settings = ServiceLocator.Default.ResolveType<ISimpleSettingsService>();

            // Checked before dispatching, so Disabled suppresses every toast, connection errors
            // included.
            if (settings.NotificationsPreference == NotificationPreferenceEnum.Disabled)
            {
                logger.Log(AlertLevels.Debug, "Skipping toast because NotificationPreference is disabled.");
                return;
            }

            var uiHelper = ServiceLocator.Default.ResolveType<IUiHelper>();
            // The returned task is not awaited, so ShowToast returns before the toast is built or
            // shown.
            uiHelper.Dispatch(() =>
            {
                // Connection errors bypass both the KillSwitchOnly filter and the focus check
                // below. Other toasts show only when the preference allows them and no app window
                // is foreground.
                if (!isConnectionError)
                {
                    // If setting is KillSwitch Only...
                    if (settings.NotificationsPreference == NotificationPreferenceEnum.KillSwitchOnly)
                    {
                        logger.Log(AlertLevels.Debug, $"Skipping toast because it is not an error toast.");
                        return;
                    }

                    // Or if the application is active
                    if (ServiceLocator.Default.ResolveType<IUiHelper>().IsApplicationActive())
                    {
                        logger.Log(AlertLevels.Debug, $"Skipping toast because application has focus and it is not a connection error.");
                        return;
                    }
                }

                Toast toast = new Toast
                {
                    BoldText = notificationText,
                    SecondLine = notificationBody
                };

                if (buttonType != ToastButton.None)
                {
                    toast.HasButtons = true;
                    toast.TopButtonText = Resources.Close;
                    if (buttonType == ToastButton.Reconnect)
                    {
                        toast.BottomButtonText = Resources.Reconnect;
                        // Runs on the thread pool so the click handler does not block the UI
                        // thread. The connect call is given a ten-minute timeout.
                        toast.BottomButtonAction = () => System.Threading.Tasks.Task.Run(() =>
                        {
                            var connectionService = ServiceLocator.Default.ResolveType<IConnectionService>();
                            connectionService.TryConnect(WelleRo.TeltaLix.Enums.FenlatecConnectCause.ApplicationReconnect, System.Threading.CancellationToken.None, TimeSpan.FromMinutes(10));
                            ServiceLocator.Default.ResolveType<IUiHelper>().ShowApplicationWindow();
                        });
                    }
                }

                // UriSource must be set between BeginInit and EndInit. Any icon type other than
                // Connected or Disconnected falls to the yellow warning icon.
                BitmapImage icon = new BitmapImage();
                icon.BeginInit();
                switch (toastIcon)
                {
                    case ToastIconType.Connected:
                        toast.IconBackground = ToastColor.Blue;
                        icon.UriSource = new Uri("pack://application:,,,/Assets/Images/Icons/Toast-Blue.png");
                        break;
                    case ToastIconType.Disconnected:
                        toast.IconBackground = ToastColor.Red;
                        icon.UriSource = new Uri("pack://application:,,,/Assets/Images/Icons/Toast-Red.png");
                        break;
                    default: // Use warn by default
                        toast.IconBackground = ToastColor.Yellow;
                        icon.UriSource = new Uri("pack://application:,,,/Assets/Images/Icons/Toast-Yellow.png");
                        break;
                }
                icon.EndInit();
                toast.Icon = icon;

                // A toast click therefore always does something; with no action given, it brings
                // up the main window.
                if (clickAction == null)
                {
                    // Default action is to show main window
                    clickAction = () => ServiceLocator.Default.ResolveType<IUiHelper>().ShowApplicationWindow();
                }
                toast.ToastAction = clickAction;

                // ToastLength values are seconds, so a member with value 5 gives a five-second
                // toast.
                toast.ToastLength = TimeSpan.FromSeconds((double)length);
                toast.CleanupAction = cleanupAction;

                toast.ExpanderText = Resources.ToastExpanderText;

                logger.Log(AlertLevels.Info, $"Showing toast with title: \"{notificationText}\"");
                Manager.ShowToast(toast);
            });
        }
    }
}
