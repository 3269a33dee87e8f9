using System;

namespace ServiceManager.Enums
{
    /// <summary>
    /// Flags allow several commands in one value, for example Install | Start = 6.
    /// </summary>
    [Flags]
    public enum ServiceCommand
    {
        /// <summary>
        /// Do nothing.
        /// </summary>
        None = 0,

        /// <summary>
        /// Skip installation and go straight to starting the service.
        /// </summary>
        Ignore = 1,

        /// <summary>
        /// Install service and optionally start service after installation.
        /// </summary>
        Install = 2,

        /// <summary>
        /// Start service.
        /// </summary>
        Start = 4,

        /// <summary>
        /// Stop service.
        /// </summary>
        Stop = 8,

        /// <summary>
        /// Pause service.
        /// </summary>
        Pause = 16,

        /// <summary>
        /// Continue service from a paused state.
        /// </summary>
        Continue = 32,

        /// <summary>
        /// Uninstall service.
        /// </summary>
        Uninstall = 64,

        /// <summary>
        /// Automatically start the service after reboot
        /// </summary>
        EnableAutoStart = 128
    }
}
