/*
 * Mirrors the RAS dial states as an enum and folds each one into the program's coarser connection
 * status and sub-status. Callers can then report a dial's progress without handling every RAS
 * step.
 */
using CybeDex.Enums;

namespace CybeDex.PInvoke.Enums
{
    /// <summary>
    /// ras.h's RASCONNSTATE: the steps of a dial. Paused states start at 0x1000, the two final
    /// ones at 0x2000.
    /// </summary>
    public enum RASCONNSTATE
    {
        OpenPort = 0,
        PortOpened = 1,
        ConnectDevice = 2,
        DeviceConnected = 3,
        AllDevicesConnected = 4,
        Authenticate = 5,
        AuthNotify = 6,
        AuthRetry = 7,
        AuthCallback = 8,
        AuthChangePassword = 9,
        AuthProject = 10,
        AuthLinkSpeed = 11,
        AuthAck = 12,
        ReAuthenticate = 13,
        Authenticated = 14,
        PrepareForCallback = 15,
        WaitForModemReset = 16,
        WaitForCallback = 17,
        Projected = 18,
        StartAuthentication = 19,
        CallbackComplete = 20,
        LogonNetwork = 21,
        SubEntryConnected = 22,
        SubEntryDisconnected = 23,
        ApplySettings = 24,
        /// <summary>
        /// The paused states reach both extension methods. ToConnectionStatus sends all of them to
        /// its default case. ToConnectionSubState lists only RetryAuthentication, so the other four
        /// come out as Undefined there.
        /// </summary>
        Interactive = 0x1000,
        RetryAuthentication = 0x1001,
        CallbackSetByCaller = 0x1002,
        PasswordExpired = 0x1003,
        InvokeEapUI = 0x1004,
        Connected = 0x2000,
        Disconnected = 0x2001
    }

    public static class RASCONNSTATEExtensions
    {
        /// <summary>
        /// Every step short of the two final states is still connecting.
        /// </summary>
        public static ConnectionStatus ToConnectionStatus(this RASCONNSTATE state)
        {
            // Only the exact Connected and Disconnected values are final. Any other value lands in
            // default and reads as Connecting, including a number cast from outside the named
            // members, such as 0x3000.
            switch (state)
            {
                case RASCONNSTATE.Connected:
                    return ConnectionStatus.Connected;
                case RASCONNSTATE.Disconnected:
                    return ConnectionStatus.Disconnected;
                default:
                    return ConnectionStatus.Connecting;
            }
        }

        /// <summary>
        /// Port and device steps are Connecting, authentication steps Authenticating, projection
        /// and settings Configuring.
        /// </summary>
        public static ConnectionSubStatus ToConnectionSubState(this RASCONNSTATE state)
        {
            // These steps are not listed and so map to Undefined here: the callback steps, modem
            // reset, logon, SubEntryDisconnected and four paused states. ToConnectionStatus still
            // reports them as Connecting. PasswordExpired (0x1003), for example, gives Connecting
            // with sub-status Undefined.
            switch (state)
            {
                case RASCONNSTATE.OpenPort:
                case RASCONNSTATE.PortOpened:
                case RASCONNSTATE.ConnectDevice:
                case RASCONNSTATE.DeviceConnected:
                case RASCONNSTATE.AllDevicesConnected:
                // A sub-entry coming up counts as link setup, whereas SubEntryDisconnected is left
                // to the default case.
                case RASCONNSTATE.SubEntryConnected:
                    return ConnectionSubStatus.Connecting;
                case RASCONNSTATE.Authenticate:
                case RASCONNSTATE.AuthNotify:
                case RASCONNSTATE.AuthRetry:
                case RASCONNSTATE.AuthCallback:
                case RASCONNSTATE.AuthChangePassword:
                case RASCONNSTATE.AuthLinkSpeed:
                case RASCONNSTATE.AuthAck:
                case RASCONNSTATE.ReAuthenticate:
                case RASCONNSTATE.Authenticated:
                case RASCONNSTATE.StartAuthentication:
                case RASCONNSTATE.RetryAuthentication:
                    return ConnectionSubStatus.Authenticating;
                // AuthProject carries the Auth prefix but is grouped with projection, so it
                // reports Configuring rather than Authenticating.
                case RASCONNSTATE.AuthProject:
                case RASCONNSTATE.Projected:
                case RASCONNSTATE.ApplySettings:
                    return ConnectionSubStatus.Configuring;
                case RASCONNSTATE.Connected:
                    return ConnectionSubStatus.Connected;
                case RASCONNSTATE.Disconnected:
                    return ConnectionSubStatus.Disconnected;
                default:
                    return ConnectionSubStatus.Undefined;
            }
        }
    }
}
