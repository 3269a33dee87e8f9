/*
 * Splits disconnect causes into user-started and other ones. Buttons, task tray, jump list,
 * notifications, canceled troubleshooting and settings changes count as manual. Remote
 * disconnects, local network changes and unknown reasons do not.
 */
namespace WelleRo.TeltaLix.Enums
{
    public static class FenlatecDisconnectCauseExtensions
    {
        public static bool IsManualReason(this FenlatecDisconnectCause cause)
        {
            switch (cause)
            {
                case FenlatecDisconnectCause.UserInitiated:
                case FenlatecDisconnectCause.MainScreenDisconnectButton:
                case FenlatecDisconnectCause.TaskTray:
                case FenlatecDisconnectCause.JumpList:
                case FenlatecDisconnectCause.MainScreenCancelButton:
                case FenlatecDisconnectCause.Notification:
                case FenlatecDisconnectCause.AutomaticTroubleshootingCanceled:
                case FenlatecDisconnectCause.SettingsChanged:
                    return true;
                case FenlatecDisconnectCause.RemoteDisconnect:
                case FenlatecDisconnectCause.LocalNetworkChanged:
                case FenlatecDisconnectCause.UnknownReason:
                    return false;
            }

            // Causes missing from both case groups also land here and count as not manual.
            return false;
        }
    }
}
