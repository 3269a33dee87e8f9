/*
 * Declares each of the service's settings twice: as a property, and as a Set method whose task
 * reports whether the change took. Every setting has both a getter and a setter except
 * FastestServerIsSelected, which has only a getter and can be changed only through
 * SetFastestServerIsSelected. Each setting's name matches a changed message in
 * DrasaVo.Messages.SettingsMessages that carries the same type.
 */
using System.Threading.Tasks;
using CybeDex;
using CybeDex.Enums;

namespace DrasaVo.Core.Services
{
    /// <summary>
    /// The settings that the service keeps: each property reads the last value the service
    /// published, and each Set asks the service to change it and tells whether it did.
    /// </summary>
    public interface ISimpleSettingsService : IInitializable
    {
        /// <summary>
        /// The setter is part of the contract, but only the matching Set method reports back,
        /// through its task, whether the service took the value.
        /// </summary>
        bool VPNTest { get; set; }

        Task<bool> SetVPNTest(bool value);

        string OverriddenAPIHostname { get; set; }

        Task<bool> SetOverriddenAPIHostname(string value);

        bool AllowConnectToCritical { get; set; }

        Task<bool> SetAllowConnectToCritical(bool value);

        string AlternateDnsPrimaryAddress { get; set; }

        Task<bool> SetAlternateDnsPrimaryAddress(string value);

        string AlternateDnsSecondaryAddress { get; set; }

        Task<bool> SetAlternateDnsSecondaryAddress(string value);

        bool AnalyticsAreEnabled { get; set; }

        Task<bool> SetAnalyticsAreEnabled(bool value);

        bool BetaUpdatesAreEnabled { get; set; }

        Task<bool> SetBetaUpdatesAreEnabled(bool value);

        bool AutomaticReconnectIsEnabled { get; set; }

        Task<bool> SetAutomaticReconnectIsEnabled(bool value);

        bool ConnectionPerAppIsEnabled { get; set; }

        Task<bool> SetConnectionPerAppIsEnabled(bool value);

        bool ConnectionLogIsEnabled { get; set; }

        Task<bool> SetConnectionLogIsEnabled(bool value);

        bool ConnectOnLaunch { get; set; }

        Task<bool> SetConnectOnLaunch(bool value);

        bool ConnectOnStartup { get; set; }

        Task<bool> SetConnectOnStartup(bool value);

        bool ConnectOnUnknownWifiIsEnabled { get; set; }

        Task<bool> SetConnectOnUnknownWifiIsEnabled(bool value);

        bool CrashReportsAreEnabled { get; set; }

        Task<bool> SetCrashReportsAreEnabled(bool value);

        bool DnsLeakProtectionIsEnabled { get; set; }

        Task<bool> SetDnsLeakProtectionIsEnabled(bool value);

        /// <summary>
        /// Read-only here, so a caller that wants the fastest server selected must await
        /// SetFastestServerIsSelected and check its result.
        /// </summary>
        bool FastestServerIsSelected { get; }

        Task<bool> SetFastestServerIsSelected(bool value);

        bool KillSwitchIsEnabled { get; set; }

        Task<bool> SetKillSwitchIsEnabled(bool value);

        /// <summary>
        /// Kept apart from KillSwitchIsEnabled, so the mode can be set while the kill switch is
        /// off.
        /// </summary>
        KillSwitchModeEnum KillSwitchMode { get; set; }

        Task<bool> SetKillSwitchMode(KillSwitchModeEnum value);

        bool KillLanTrafficIsEnabled { get; set; }

        Task<bool> SetKillLanTrafficIsEnabled(bool value);

        NotificationPreferenceEnum NotificationsPreference { get; set; }

        Task<bool> SetNotificationsPreference(NotificationPreferenceEnum value);

        /// <summary>
        /// Set as one whole collection, so changing a single port or transport means passing the
        /// full collection back.
        /// </summary>
        OpenVpnPortsAndTransportProtocolConfigCollection OpenVpnConfiguration { get; set; }

        Task<bool> SetOpenVpnConfiguration(OpenVpnPortsAndTransportProtocolConfigCollection value);

        Protocol SelectedProtocol { get; set; }

        Task<bool> SetSelectedProtocol(Protocol value);

        TapAdapterType SelectedTapAdapter { get; set; }

        Task<bool> SetSelectedTapAdapter(TapAdapterType value);

        bool FenlatecDnsIsEnabled { get; set; }

        Task<bool> SetFenlatecDnsIsEnabled(bool value);

        bool QuickConnectIsEnabled { get; set; }

        Task<bool> SetQuickConnectIsEnabled(bool value);

        string Region { get; set; }

        Task<bool> SetRegion(string value);

        /// <summary>
        /// The dismissed alerts are held in one string, not a list.
        /// </summary>
        string DismissedAlerts { get; set; }

        Task<bool> SetDismissedAlerts(string value);
    }
}
