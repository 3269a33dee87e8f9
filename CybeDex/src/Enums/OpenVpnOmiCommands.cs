using System.ComponentModel;
using System.Runtime.Serialization;

namespace CybeDex.Enums
{
    /// <summary>
    /// Commands for the OpenVPN management interface; each Description holds the exact text sent.
    /// </summary>
    public enum OpenVpnOmiCommands
    {
        /// <summary>
        /// Null value
        /// </summary>
        [EnumMember]
        Invalid,

        /// <summary>
        /// Print current log history (up to the 100 most recent lines), and enable real-time log stream
        /// </summary>
        [EnumMember]
        [Description("log on all")]
        EnableLoggingWithHistory,

        /// <summary>
        /// Enable real-time logging
        /// </summary>
        [EnumMember]
        [Description("log on")]
        EnableLogging,

        /// <summary>
        /// Disable real-time logging
        /// </summary>
        [EnumMember]
        [Description("log off")]
        DisableLogging,

        /// <summary>
        /// Print current OpenVPN state (up to the 100 most recent states), and enable real-time state stream
        /// </summary>
        [EnumMember]
        [Description("state on all")]
        EnableStateNotificationsWithHistory,

        /// <summary>
        /// Enable real-time state stream
        /// </summary>
        [EnumMember]
        [Description("state on")]
        EnableStateNotifications,

        /// <summary>
        /// Disable real-time state stream
        /// </summary>
        [EnumMember]
        [Description("state off")]
        DisableStateNotifications,

        /// <summary>
        /// Set logging verbosity
        /// </summary>
        [EnumMember]
        [Description("verb {0}")]
        SetLoggingVerbosity,

        /// <summary>
        /// Send signal to daemon
        /// </summary>
        [EnumMember]
        [Description("signal {0}")]
        SendSignal,

        /// <summary>
        /// Release wait state on startup
        /// </summary>
        [EnumMember]
        [Description("hold release")]
        ReleaseHold,

        /// <summary>
        /// Provide a username in response to a prior AUTH challenge or AUTH-FAILED message from OpenVPN
        /// </summary>
        [EnumMember]
        [Description("username Auth {0}")]
        AuthUsername,

        /// <summary>
        /// Provide a password in response to a prior AUTH challenge or AUTH-FAILED message from OpenVPN
        /// </summary>
        [EnumMember]
        [Description("password Auth {0}")]
        AuthPassword,

        /// <summary>
        /// Set the interval in seconds of the real-time bytecount notifications (0 turns them off)
        /// </summary>
        [EnumMember]
        [Description("bytecount {0}")]
        SetByteCountInterval,

        /// <summary>
        /// Show the process ID of the daemon
        /// </summary>
        [EnumMember]
        [Description("pid")]
        GetProcessId
    }
}
