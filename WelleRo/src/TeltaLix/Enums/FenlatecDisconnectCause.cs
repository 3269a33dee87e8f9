/*
 * Lists what can end a connection; each member's number is its position counted from zero.
 */
namespace WelleRo.TeltaLix.Enums
{
    /// <summary>
    /// What ended a connection.
    /// </summary>
    public enum FenlatecDisconnectCause
    {
        /// <summary>
        /// UnknownReason is 0 and is what an unset field of this type holds.
        /// </summary>
        UnknownReason,
        UserInitiated,
        MainScreenDisconnectButton,
        MainScreenCancelButton,
        CancelledByUser,
        TaskTray,
        JumpList,
        Notification,
        ApplicationExit,
        SettingsChanged,
        AutomaticTroubleshootingCanceled,
        DisconnectTroubleshooting,
        VpnReconnection,
        RemoteDisconnect,
        LocalNetworkChanged
    }
}
