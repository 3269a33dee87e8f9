/*
 * Lists what can start a connection. No member has an explicit value, so each one's number is its
 * position counted from zero.
 */
namespace WelleRo.TeltaLix.Enums
{
    /// <summary>
    /// What started a connection.
    /// </summary>
    public enum FenlatecConnectCause
    {
        /// <summary>
        /// UserInitiated is 0, so an unset field of this type reads as UserInitiated;
        /// SettingsChanged is 22.
        /// </summary>
        UserInitiated,
        MainScreenConnectButton,
        ToolbarConnectButtonViaClient,
        ServerSelector,
        TaskTray,
        JumpList,
        Notification,
        AppLaunch,
        AppStart,
        AutoStartup,
        ConnectOnStartup,
        AutoReconnect,
        ApplicationReconnect,
        WifiAutoReconnect,
        UntrustedWifi,
        UnknownWifiReceived,
        AutoTroubleshoot,
        AutomaticTroubleshooting,
        OptimizeMtu,
        PerAppSettings,
        RegionChanged,
        ServerOverride,
        SettingsChanged
    }
}
