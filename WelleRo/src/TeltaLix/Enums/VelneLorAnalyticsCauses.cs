using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace WelleRo.TeltaLix.Enums
{
    /// <summary>
    /// This enum houses the analytics causes that trigger actions such as connect/disconnect.
    /// </summary>
    public enum VelneLorAnalyticsCauses
    {
        /// <summary>
        /// Connect On Button
        /// </summary>
        [EnumMember]
        [Description("connect button")]
        ConnectOnButton = 0,

        /// <summary>
        /// Connect On StartUp
        /// </summary>
        [EnumMember]
        [Description("boot")]
        ConnectOnStartUp = 1,

        /// <summary>
        /// Connect On Disconnect
        /// </summary>
        [EnumMember]
        [Description("auto reconnect")]
        ConnectOnDisconnect = 2,

        /// <summary>
        /// Disconnect On Button
        /// </summary>
        [EnumMember]
        [Description("disconnect button")]
        DisconnectOnButton = 3,

        /// <summary>
        /// Disconnect On Logout
        /// </summary>
        [EnumMember]
        [Description("unlink")]
        DisconnectOnLogout = 4,

        /// <summary>
        /// Disconnect Before AppExit
        /// </summary>
        [EnumMember]
        [Description("app exit")]
        DisconnectOnAppExit = 5,

        /// <summary>
        /// Connect On Server List
        /// </summary>
        [EnumMember]
        [Description("server list")]
        ConnectOnServerList = 6,

        /// <summary>
        /// Connect On App Start
        /// </summary>
        [EnumMember]
        [Description("start app")]
        ConnectOnAppStart = 7,

        /// <summary>
        /// Connect Disconnect From System Tray
        /// </summary>
        [EnumMember]
        [Description("system tray")]
        ConnectDisconnectFromSystemTray = 8,

        /// <summary>
        /// Connect On Unknown Wifi
        /// </summary>
        [EnumMember]
        [Description("unknown wifi")]
        ConnectOnUnknownWifi = 9,

        /// <summary>
        /// Connect Disconnect From Jump List
        /// </summary>
        [EnumMember]
        [Description("jump list")]
        ConnectDisconnectFromJumpList = 10,

        /// <summary>
        /// Disconnect On Cancel Connect Button
        /// </summary>
        [EnumMember]
        [Description("disconnect on cancel connect button")]
        DisconnectOnCancelConnectButton = 11,

        /// <summary>
        /// Remote Disconnect
        /// </summary>
        [EnumMember]
        [Description("remote disconnect")]
        RemoteDisconnect = 12,

        /// <summary>
        /// Connect Disconnect From Notification Button
        /// </summary>
        [EnumMember]
        [Description("notification button")]
        ConnectDisconnectFromNotificationButton = 13,
    }
}
