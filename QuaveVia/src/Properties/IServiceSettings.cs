/*
 * Gives the service read and write access to the saved settings it needs: alternate DNS, connect
 * triggers, leak protection, kill switch, credentials and the analytics timestamp. In
 * ServiceSettings, assignments stay in memory until Save writes them.
 */
using System;
using CybeDex.Enums;

namespace QuaveVia.Properties
{
    /// <summary>
    /// The service's saved settings; Save writes them.
    /// </summary>
    public interface IServiceSettings
    {
        bool AlternateDnsEnabled { get; set; }
        string AlternateDnsPrimary { get; set; }
        string AlternateDnsSecondary { get; set; }
        bool ConnectOnStartup { get; set; }
        bool ConnectOnUnknownWifi { get; set; }
        string DistributionIdentifier { get; set; }
        bool DnsLeakProtectionEnabled { get; set; }
        bool KillLanTrafficEnabled { get; set; }
        bool KillSwitchEnabled { get; set; }
        KillSwitchModeEnum KillSwitchMode { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        bool PerAppManagementEnabled { get; set; }
        bool ReconnectOnDisconnect { get; set; }
        bool SendCrashReports { get; set; }
        DateTime SettingsStatusAnalyticsLastSent { get; set; }

        /// <summary>
        /// ServiceSettings writes every read-write property it has to one file, not only the ones
        /// listed here.
        /// </summary>
        void Save();
    }
}
