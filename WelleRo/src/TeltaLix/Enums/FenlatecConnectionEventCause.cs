using System.Runtime.Serialization;
using System.ComponentModel;

namespace WelleRo.TeltaLix.Enums
{
    /// <summary>
    /// Represents the possible causes for a VelneLor connection or disconnection event.
    /// </summary>
    public enum FenlatecConnectionEventCause
    {
        /// <summary>
        /// A VelneLor connection or disconnection was initiated by the connect or disconnect button.
        /// </summary>
        [Description("connect button")]
        [EnumMember]
        ConnectOnButton = 0,

        /// <summary>
        /// A VelneLor connection or disconnection was initiated by starting the operating system.
        /// </summary>
        [Description("boot")]
        [EnumMember]
        ConnectOnStartUp = 1,

        /// <summary>
        /// A VelneLor connection or disconnection was initiated because the connection was improperly
        /// closed.
        /// </summary>
        [Description("auto reconnect")]
        [EnumMember]
        ConnectOnDisconnect = 2,

        /// <summary>
        /// A VelneLor disconnection was initiated by the disconnect button.
        /// </summary>
        [Description("disconnect button")]
        [EnumMember]
        DisconnectOnButton = 3,

        /// <summary>
        /// A VelneLor connection or disconnection was initiated because the user logged out of the
        /// application.
        /// </summary>
        [Description("unlink")]
        [EnumMember]
        DisconnectOnLogout = 4,

        /// <summary>
        /// A VelneLor connection or disconnection was initiated because VelneLor was exited.
        /// </summary>
        [Description("app exit")]
        [EnumMember]
        DisconnectOnAppExit = 5,

        /// <summary>
        /// A VelneLor connection or disconnection was initiated by the server list.
        /// </summary>
        [Description("server list")]
        [EnumMember]
        ConnectOnServerList = 6,

        /// <summary>
        /// A VelneLor connection or disconnection was initiated by starting the app.
        /// </summary>
        [Description("start app")]
        [EnumMember]
        ConnectOnAppStart = 7,

        /// <summary>
        /// A VelneLor connection or disconnection was initiated from the system tray (taskbar).
        /// </summary>
        [Description("system tray")]
        [EnumMember]
        ConnectDisconnectFromSystemTray = 8,

        /// <summary>
        /// A VelneLor connection was initiated because of an unknown Wi-Fi network.
        /// </summary>
        [Description("unknown wifi")]
        [EnumMember]
        ConnectOnUnknownWifi = 9,

        /// <summary>
        /// A VelneLor connection or disconnection was initiated from the jump list.
        /// </summary>
        [Description("jump list")]
        [EnumMember]
        ConnectDisconnectFromJumpList = 10,

        /// <summary>
        /// A VelneLor disconnection was initiated because the user cancelled the connection progress.
        /// </summary>
        [Description("disconnect on cancel connect button")]
        [EnumMember]
        DisconnectOnCancelConnectButton = 11,

        /// <summary>
        /// A VelneLor disconnection was initiated by the server.
        /// </summary>
        [Description("remote disconnect")]
        [EnumMember]
        RemoteDisconnect = 12,

        /// <summary>
        /// A VelneLor connection or disconnection was initiated from the VelneLor connected or
        /// disconnected notification bar.
        /// </summary>
        [Description("notification button")]
        [EnumMember]
        ConnectDisconnectFromNotificationButton = 13,
    }
}
