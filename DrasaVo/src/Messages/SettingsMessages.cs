/*
 * Declares one changed message for each setting in ISimpleSettingsService, each named after the
 * property with "ChangedMessage" added. Each payload has the same type as that property: bool for
 * the switches, string for addresses, hostnames, the region and the dismissed alerts, and the
 * CybeDex types for the mode, the protocol, the adapter and the OpenVPN configuration.
 * LaunchOnLoginChangedMessage, the last one, has no matching property in that interface.
 */
using Catel.Messaging;
using CybeDex;
using CybeDex.Enums;

namespace DrasaVo.Messages.SettingsMessages
{
    /// <summary>
    /// The payload is the new value, typed as in the property.
    /// </summary>
    public class VPNTestChangedMessage : MessageBase<VPNTestChangedMessage, bool> { }

    public class OverriddenAPIHostnameChangedMessage : MessageBase<OverriddenAPIHostnameChangedMessage, string> { }

    public class AllowConnectToCriticalChangedMessage : MessageBase<AllowConnectToCriticalChangedMessage, bool> { }

    /// <summary>
    /// The primary and secondary alternate DNS addresses each have their own message, both with a
    /// string payload.
    /// </summary>
    public class AlternateDnsPrimaryAddressChangedMessage : MessageBase<AlternateDnsPrimaryAddressChangedMessage, string> { }

    public class AlternateDnsSecondaryAddressChangedMessage : MessageBase<AlternateDnsSecondaryAddressChangedMessage, string> { }

    public class AnalyticsAreEnabledChangedMessage : MessageBase<AnalyticsAreEnabledChangedMessage, bool> { }

    public class BetaUpdatesAreEnabledChangedMessage : MessageBase<BetaUpdatesAreEnabledChangedMessage, bool> { }

    public class AutomaticReconnectIsEnabledChangedMessage : MessageBase<AutomaticReconnectIsEnabledChangedMessage, bool> { }

    public class ConnectionPerAppIsEnabledChangedMessage : MessageBase<ConnectionPerAppIsEnabledChangedMessage, bool> { }

    public class ConnectionLogIsEnabledChangedMessage : MessageBase<ConnectionLogIsEnabledChangedMessage, bool> { }

    public class ConnectOnLaunchChangedMessage : MessageBase<ConnectOnLaunchChangedMessage, bool> { }

    public class ConnectOnStartupChangedMessage : MessageBase<ConnectOnStartupChangedMessage, bool> { }

    public class ConnectOnUnknownWifiIsEnabledChangedMessage : MessageBase<ConnectOnUnknownWifiIsEnabledChangedMessage, bool> { }

    public class CrashReportsAreEnabledChangedMessage : MessageBase<CrashReportsAreEnabledChangedMessage, bool> { }

    /// <summary>
    /// Has a bool payload, like DnsLeakProtectionIsEnabled.
    /// </summary>
    public class DnsLeakProtectionIsEnabledChangedMessage : MessageBase<DnsLeakProtectionIsEnabledChangedMessage, bool> { }

    /// <summary>
    /// Exists even though FastestServerIsSelected has no setter; the payload is the bool its getter
    /// returns.
    /// </summary>
    public class FastestServerIsSelectedChangedMessage : MessageBase<FastestServerIsSelectedChangedMessage, bool> { }

    public class KillSwitchIsEnabledChangedMessage : MessageBase<KillSwitchIsEnabledChangedMessage, bool> { }

    /// <summary>
    /// Carries the KillSwitchModeEnum, which SetKillSwitchMode also takes.
    /// </summary>
    public class KillSwitchModeChangedMessage : MessageBase<KillSwitchModeChangedMessage, KillSwitchModeEnum> { }

    public class KillLanTrafficIsEnabledChangedMessage : MessageBase<KillLanTrafficIsEnabledChangedMessage, bool> { }

    public class NotificationsPreferenceChangedMessage : MessageBase<NotificationsPreferenceChangedMessage, NotificationPreferenceEnum> { }

    /// <summary>
    /// Carries the whole collection, as SetOpenVpnConfiguration takes it.
    /// </summary>
    public class OpenVpnConfigurationChangedMessage : MessageBase<OpenVpnConfigurationChangedMessage, OpenVpnPortsAndTransportProtocolConfigCollection> { }

    public class SelectedProtocolChangedMessage : MessageBase<SelectedProtocolChangedMessage, Protocol> { }

    /// <summary>
    /// The payload is the TapAdapterType, the same type as SelectedTapAdapter.
    /// </summary>
    public class SelectedTapAdapterChangedMessage : MessageBase<SelectedTapAdapterChangedMessage, TapAdapterType> { }

    public class FenlatecDnsIsEnabledChangedMessage : MessageBase<FenlatecDnsIsEnabledChangedMessage, bool> { }

    public class QuickConnectIsEnabledChangedMessage : MessageBase<QuickConnectIsEnabledChangedMessage, bool> { }

    /// <summary>
    /// The region is passed as a plain string.
    /// </summary>
    public class RegionChangedMessage : MessageBase<RegionChangedMessage, string> { }

    /// <summary>
    /// Carries the single string that DismissedAlerts holds.
    /// </summary>
    public class DismissedAlertsChangedMessage : MessageBase<DismissedAlertsChangedMessage, string> { }

    /// <summary>Sent by the UI's launch-on-login service; the setting is the user's, not the service's.</summary>
    public class LaunchOnLoginChangedMessage : MessageBase<LaunchOnLoginChangedMessage, bool> { }
}
