/*
 * Holds only public string constants, each a fixed key name with no logic attached. Code elsewhere
 * refers to the constant rather than spelling out the text. Each value is what actually gets
 * compared, and it does not always match the constant's name in spelling or casing. Renaming a
 * constant is harmless, but changing a value changes the key itself.
 */
using WelleRo.Utilities;
using CybeDex.Classes;

namespace CybeDex
{
    public class ServiceProperties
    {
        /// <summary>
        /// These are compile-time constants, so their values are copied into every assembly that
        /// references them. Changing a value therefore takes effect in another assembly only after
        /// that assembly is rebuilt.
        /// </summary>
        public const string VPN_TEST = "VPNTest";
        public const string OVERRIDDEN_API_HOSTNAME = "OverriddenAPIHostname";
        public const string ALLOW_CONNECT_TO_CRITICAL = "AllowConnectToCritical";
        public const string CONNECT_ON_LAUNCH = "ConnectOnLaunch";
        public const string CONNECT_SOUND = "ConnectSound";
        public const string DISCONNECT_SOUND = "DisconnectSound";
        public const string CONNECT_ON_STARTUP = "ConnectOnStartup";
        public const string VPN_SERVER = "VpnServer";
        public const string VPN_PROTOCOL = "VpnProtocol";
        public const string ANALYTICS_ENABLED = "AnalyticsEnabled";
        public const string SEND_CRASH_REPORTS = "SendCrashReports";
        public const string ENABLE_CONNECTION_LOG = "EnableConnectionLog";
        public const string RECONNECT_ON_DISCONNECT = "ReconnectOnDisconnect";
        public const string CONNECT_ON_UNKNOWN_WIFI = "ConnectOnUnknownWifi";
        public const string CONNECT_ON_UNKNOWN_WIFI_IGNORE_SSIDS = "ConnectOnUnknownWifiIgnoreSsids";
        public const string LOOSE_UPDATES_ENABLED = "LooseUpdatesEnabled";
        public const string ALTERNATE_DNS_ENABLED = "AlternateDnsEnabled";
        public const string ALTERNATE_DNS_PRIMARY = "AlternateDnsPrimary";
        public const string ALTERNATE_DNS_SECONDARY = "AlternateDnsSecondary";
        public const string DNS_LEAK_PROTECTION_ENABLED = "DnsLeakProtectionEnabled";
        public const string KILL_SWITCH_ENABLED = "KillSwitchEnabled";
        public const string KILL_SWITCH_MODE = "KillSwitchMode";
        public const string KILL_LAN_TRAFFIC_ENABLED = "KillLanTrafficEnabled";
        public const string VERSION_TO_SKIP = "VersionToSkip";
        public const string NOTIFICATION_PREFERENCE = "NotificationPreference";
        public const string FASTEST_SERVER_SELECTED = "FastestServerSelected";
        /// <summary>
        /// The value inserts "And" ("OpenVpnPortsAndTransportProtocolConfigs"), which the constant
        /// name lacks, so match the string rather than the name.
        /// </summary>
        public const string OPEN_VPN_PORTS_TRANSPORT_PROTOCOL_CONFIGS = "OpenVpnPortsAndTransportProtocolConfigs";
        /// <summary>
        /// The value spells "OpenVPN" in capitals, while neighbouring keys use "OpenVpn". Any
        /// comparison that is case-sensitive sees these as different.
        /// </summary>
        public const string SELECTED_OPEN_VPN_PROTOCOL = "SelectedOpenVPNProtocol";
        public const string IS_SERVICE_FULLY_STARTED = "IsServiceFullyStarted";
        public const string INITIAL_LOGIN_COMPLETED = "InitialLoginCompleted";
        public const string UI_LANGUAGE = "UiLanguage";
        public const string SELECTED_TLS_TIMEOUT = "SelectedTlsTimeout";
        public const string SELECTED_MTU = "SelectedMtu";
        public const string SELECTED_ROUTE_DELAY = "SelectedRouteDelay";
        public const string SELECTED_OPENVPN_LOG_VERBOSITY_LEVEL = "SelectedOpenVpnLogVerbosityLevel";
        public const string SELECTED_TAP_ADAPTER_TYPE = "SelectedTapAdapterType";
        public const string ADVANCED_OPEN_VPN_SETTINGS_CHANGED_AND_RESTORED_COUNT = "AdvancedOpenVpnSettingsChangedAndRestoredCount";
        public const string MTU_OPTIMIZE_COUNT = "MtuOptimizeCount";
        public const string PER_APP_MANAGEMENT_ENABLED = "PerAppManagementEnabled";
        public const string PER_APP_INITIAL_STATE = "PerAppInitialState";
        public const string APPLICATION_LIST = "ApplicationList";
        public const string DISMISSED_ALERTS = "DismissedAlerts";
        public const string APPLICATION_LIST_LAST_POPULATED = "ApplicationListLastPopulated";
        /// <summary>
        /// The value is the shorter "LocalIP", not "LocalIpAddress".
        /// </summary>
        public const string LOCAL_IP_ADDRESS = "LocalIP";
        public const string QUICK_CONNECT_ENABLED = "QuickConnectEnabled";
        /// <summary>
        /// The value is just "Region", without the "Connect" prefix that the constant name carries.
        /// </summary>
        public const string CONNECT_REGION = "Region";
    }
}
