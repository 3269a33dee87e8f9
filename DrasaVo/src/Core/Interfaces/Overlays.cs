namespace DrasaVo.Core.Interfaces
{
    /// <summary>
    /// The modals and overlays that the overlay layer shows, one at a time.
    /// </summary>
    public enum Overlays
    {
        ConfirmationModal,
        EnterTrustedNetwork,
        SettingsChangeReconnect,
        TroubleShootConnectionFailure,
        TroubleShootConnectionStart,
        TroubleShootConnectionSuccess,
        Tooltip,
        SortServers,
        Regions,
        VerifyAccount,
        TroubleShootConnectionProgress,
        OptimizingMTU,
        Connecting,
        Disconnecting,
        Reconnecting,
        SendingContact,
        LoggingIn,
        LogoutWhileConnected,
        ServiceRepair,
    }
}
