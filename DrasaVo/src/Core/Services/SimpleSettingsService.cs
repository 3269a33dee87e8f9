/*
 * Keeps a local copy of each application setting in step with a separate service process over IPC.
 * Each setting lives in a SettingContainer that asks the service for its value whenever an
 * account, login, logout or IPC-connected message arrives. The service's publish reply stores the
 * value, wakes any pending writer and broadcasts a typed change message. Writes send a publish
 * message to the service and wait for the next publish of that setting, and Initialize completes
 * once every container has received its first value.
 */
using Catel.Messaging;
using JaltaVan.Channels;
using WelleRo.Threading;
using WelleRo.Utilities;
using CybeDex;
using CybeDex.Enums;
using IPC.Messages;
using Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DrasaVo.Messages;
using DrasaVo.Messages.SettingsMessages;

namespace DrasaVo.Core.Services
{
    /// <summary>
    /// Exposes every setting both as a property, whose setter starts the IPC write without awaiting
    /// it, and as a Set method that awaits the round trip and reports whether the stored value now
    /// matches the request.
    /// </summary>
    class SimpleSettingsService: ISimpleSettingsService
    {
        /// <summary>
        /// Created once in the constructor and handed out by Initialize, so repeated Initialize
        /// calls share the same wait instead of starting a new one.
        /// </summary>
        private readonly Task _initializationTask;

        public SimpleSettingsService()
        {
            // Field initializers run before this body, so every container already exists here and
            // has already registered its message handlers.
            _settings = new List<ISetting>() {_vpnTestSettings, _overriddenAPIHostnameSetting, _allowConnectToCriticalSetting, _alternateDnsIsEnabledSetting, _alternateDnsPrimaryAddressSetting, _alternateDnsSecondaryAddressSetting, _analyticsAreEnabledSetting, _automaticReconnectIsEnabledSetting, _connectionPerAppIsEnabledSetting, _betaUpdatesAreEnabledSetting, _connectionLogIsEnabledSetting, _connectOnLaunchSetting, _connectOnStartupSetting, _connectOnUnknownWifiIsEnabledSetting, _crashReportsAreEnabledSetting, _dnsLeakProtectionIsEnabledSetting, _fastestServerIsSelectedSetting, _killLanTrafficIsEnabledSetting, _killSwitchIsEnabledSetting, _killSwitchModeSetting, _notificationsPreferenceSetting, _openVpnConfigurationSetting, _selectedProtocolSetting, _selectedTapAdapterSetting, _quickConnectIsEnabledSetting, _regionSetting, _dismissedAlertsSetting};
            // Each lambda waits for its container's first publish from the service and then logs
            // the name and value. There is no timeout, so the combined task completes only after
            // every listed setting has been published at least once. The logger is resolved per
            // setting and may be absent.
            _initializationTask = Task.WhenAll(_settings.Select(async s => {await s.Initialize(); this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Info, $"Initialized {s.Name} ({s.CurrentValue})");})); 
        }

        public bool VPNTest
        {
            // Reads the cached local value without IPC, so it holds default(T) until the service
            // has published this setting.
            get { return _vpnTestSettings.Value; }
            // The returned task is dropped, so errors and mismatches from the write are not seen
            // here; callers that need the outcome use SetVPNTest. The same pattern holds for every
            // property below.
            set { _vpnTestSettings.Set(value); }
        }

        public async Task<bool> SetVPNTest(bool value)
        {
            // True when the value was already stored and announced, or when the service's next
            // publish for this setting arrived in time and matched the request.
            return await _vpnTestSettings.Set(value).ConfigureAwait(false);
        }

        public string OverriddenAPIHostname
        {
            get { return _overriddenAPIHostnameSetting.Value; }
            set { _overriddenAPIHostnameSetting.Set(value); }
        }

        public async Task<bool> SetOverriddenAPIHostname(string value)
        {
            return await _overriddenAPIHostnameSetting.Set(value).ConfigureAwait(false);
        }

        public bool AllowConnectToCritical
        {
            get { return _allowConnectToCriticalSetting.Value; }
            set { _allowConnectToCriticalSetting.Set(value); }
        }

        public async Task<bool> SetAllowConnectToCritical(bool value)
        {
            return await _allowConnectToCriticalSetting.Set(value).ConfigureAwait(false);
        }

        public string AlternateDnsPrimaryAddress
        {
            get { return _alternateDnsPrimaryAddressSetting.Value; }
            set { _alternateDnsPrimaryAddressSetting.Set( value); }
        }
        
        public async Task<bool> SetAlternateDnsPrimaryAddress(string value)
        {
            return await _alternateDnsPrimaryAddressSetting.Set(value).ConfigureAwait(false);
        }

        public string AlternateDnsSecondaryAddress
        {
            get { return _alternateDnsSecondaryAddressSetting.Value; }
            set { _alternateDnsSecondaryAddressSetting.Set(value); }
        }

        public async Task<bool> SetAlternateDnsSecondaryAddress(string value)
        {
            return await _alternateDnsSecondaryAddressSetting.Set(value).ConfigureAwait(false);
        }

        public bool AnalyticsAreEnabled
        {
            get { return _analyticsAreEnabledSetting.Value; }
            set { _analyticsAreEnabledSetting.Set(value); }
        }

        public async Task<bool> SetAnalyticsAreEnabled(bool value)
        {
            return await _analyticsAreEnabledSetting.Set(value).ConfigureAwait(false);
        }

        public bool BetaUpdatesAreEnabled
        {
            get { return _betaUpdatesAreEnabledSetting.Value; }
            set { _betaUpdatesAreEnabledSetting.Set(value); }
        }

        public async Task<bool> SetBetaUpdatesAreEnabled(bool value)
        {
            return await _betaUpdatesAreEnabledSetting.Set(value).ConfigureAwait(false);
        }

        public bool AutomaticReconnectIsEnabled
        {
            get { return _automaticReconnectIsEnabledSetting.Value; }
            set { _automaticReconnectIsEnabledSetting.Set(value); }
        }

        public async Task<bool> SetAutomaticReconnectIsEnabled(bool value)
        {
            return await _automaticReconnectIsEnabledSetting.Set(value).ConfigureAwait(false);
        }

        public bool ConnectionPerAppIsEnabled
        {
            get { return _connectionPerAppIsEnabledSetting.Value; }
            set { _connectionPerAppIsEnabledSetting.Set(value); }
        }

        public async Task<bool> SetConnectionPerAppIsEnabled(bool value)
        {
            return await _connectionPerAppIsEnabledSetting.Set(value).ConfigureAwait(false);
        }

        public bool ConnectionLogIsEnabled
        {
            get { return _connectionLogIsEnabledSetting.Value; }
            set { _connectionLogIsEnabledSetting.Set(value); }
        }

        public async Task<bool> SetConnectionLogIsEnabled(bool value)
        {
            return await _connectionLogIsEnabledSetting.Set(value).ConfigureAwait(false);
        }

        public bool ConnectOnLaunch
        {
            get { return _connectOnLaunchSetting.Value; }
            set { _connectOnLaunchSetting.Set(value); }
        }

        public async Task<bool> SetConnectOnLaunch(bool value)
        {
            return await _connectOnLaunchSetting.Set(value).ConfigureAwait(false);
        }

        public bool ConnectOnStartup
        {
            get { return _connectOnStartupSetting.Value; }
            set { _connectOnStartupSetting.Set( value); }
        }

        public async Task<bool> SetConnectOnStartup(bool value)
        {
            return await _connectOnStartupSetting.Set(value).ConfigureAwait(false);
        }

        public bool ConnectOnUnknownWifiIsEnabled
        {
            get { return _connectOnUnknownWifiIsEnabledSetting.Value; }
            set { _connectOnUnknownWifiIsEnabledSetting.Set(value); }
        }

        public async Task<bool> SetConnectOnUnknownWifiIsEnabled(bool value)
        {
            return await _connectOnUnknownWifiIsEnabledSetting.Set(value).ConfigureAwait(false);
        }

        public bool CrashReportsAreEnabled
        {
            get { return _crashReportsAreEnabledSetting.Value; }
            set { _crashReportsAreEnabledSetting.Set(value); }
        }

        public async Task<bool> SetCrashReportsAreEnabled(bool value)
        {
            return await _crashReportsAreEnabledSetting.Set(value).ConfigureAwait(false);
        }

        public bool DnsLeakProtectionIsEnabled
        {
            get { return _dnsLeakProtectionIsEnabledSetting.Value; }
            set { _dnsLeakProtectionIsEnabledSetting.Set(value); }
        }

        public async Task<bool> SetDnsLeakProtectionIsEnabled(bool value)
        {
            return await _dnsLeakProtectionIsEnabledSetting.Set(value).ConfigureAwait(false);
        }

        public bool FastestServerIsSelected
        {
            get { return _fastestServerIsSelectedSetting.Value; }
            // The setter is private, so code outside this class must go through
            // SetFastestServerIsSelected to change this setting.
            private set { _fastestServerIsSelectedSetting.Set(value); }
        }

        public async Task<bool> SetFastestServerIsSelected(bool value)
        {
            return await _fastestServerIsSelectedSetting.Set(value).ConfigureAwait(false);
        }

        public bool KillSwitchIsEnabled
        {
            get { return _killSwitchIsEnabledSetting.Value; }
            set { _killSwitchIsEnabledSetting.Set(value); }
        }

        public async Task<bool> SetKillSwitchIsEnabled(bool value)
        {
            return await _killSwitchIsEnabledSetting.Set(value).ConfigureAwait(false);
        }

        public KillSwitchModeEnum KillSwitchMode
        {
            get { return _killSwitchModeSetting.Value; }
            set { _killSwitchModeSetting.Set(value); }
        }

        public async Task<bool> SetKillSwitchMode(KillSwitchModeEnum value)
        {
            return await _killSwitchModeSetting.Set(value).ConfigureAwait(false);
        }

        public bool KillLanTrafficIsEnabled
        {
            get { return _killLanTrafficIsEnabledSetting.Value; }
            set { _killLanTrafficIsEnabledSetting.Set(value); }
        }

        public async Task<bool> SetKillLanTrafficIsEnabled(bool value)
        {
            return await _killLanTrafficIsEnabledSetting.Set(value).ConfigureAwait(false);
        }

        public NotificationPreferenceEnum NotificationsPreference
        {
            get { return _notificationsPreferenceSetting.Value; }
            set { _notificationsPreferenceSetting.Set(value); }
        }

        public async Task<bool> SetNotificationsPreference(NotificationPreferenceEnum value)
        {
            return await _notificationsPreferenceSetting.Set(value).ConfigureAwait(false);
        }

        public OpenVpnPortsAndTransportProtocolConfigCollection OpenVpnConfiguration
        {
            get { return _openVpnConfigurationSetting.Value; }
            set { _openVpnConfigurationSetting.Set(value); }
        }

        public async Task<bool> SetOpenVpnConfiguration(OpenVpnPortsAndTransportProtocolConfigCollection value)
        {
            return await _openVpnConfigurationSetting.Set(value).ConfigureAwait(false);
        }

        public Protocol SelectedProtocol
        {
            get { return _selectedProtocolSetting.Value; }
            set { _selectedProtocolSetting.Set(value); }
        }

        public async Task<bool> SetSelectedProtocol(Protocol value)
        {
            return await _selectedProtocolSetting.Set(value).ConfigureAwait(false);
        }

        public TapAdapterType SelectedTapAdapter
        {
            get { return _selectedTapAdapterSetting.Value; }
            set { _selectedTapAdapterSetting.Set(value); }
        }

        public Task<bool> SetSelectedTapAdapter(TapAdapterType value)
        {
            // Returns the container's task directly rather than awaiting it, with the same result
            // as the other Set methods.
            return _selectedTapAdapterSetting.Set(value);
        }

        /// <summary>
        /// Stored inverted: the service key holds whether alternate DNS is enabled, so this
        /// property is its negation. For example, a stored false reads here as true.
        /// </summary>
        public bool FenlatecDnsIsEnabled
        {
            get { return !_alternateDnsIsEnabledSetting.Value; }
            // Setting true writes false to the alternate-DNS container.
            set { _alternateDnsIsEnabledSetting.Set(!value); }
        }

        public async Task<bool> SetFenlatecDnsIsEnabled(bool value)
        {
            // The value is inverted before it is sent, so the result compares the stored value
            // against !value.
            return await _alternateDnsIsEnabledSetting.Set(!value).ConfigureAwait(false);
        }

        public bool QuickConnectIsEnabled
        {
            get { return _quickConnectIsEnabledSetting.Value; }
            set { _quickConnectIsEnabledSetting.Set(value); }
        }

        public async Task<bool> SetQuickConnectIsEnabled(bool value)
        {
            return await _quickConnectIsEnabledSetting.Set(value).ConfigureAwait(false);
        }

        public string Region
        {
            get { return _regionSetting.Value; }
            set { _regionSetting.Set(value); }
        }

        public async Task<bool> SetRegion(string value)
        {
            return await _regionSetting.Set(value).ConfigureAwait(false);
        }

        public string DismissedAlerts
        {
            get { return _dismissedAlertsSetting.Value; }
            set { _dismissedAlertsSetting.Set(value); }
        }

        public async Task<bool> SetDismissedAlerts(string value)
        {
            return await _dismissedAlertsSetting.Set(value).ConfigureAwait(false);
        }

        public Task Initialize()
        {
            // Awaiting this waits for the first publish of every setting; it does not request the
            // values itself.
            return _initializationTask;
        }

        /// <summary>
        /// Lets the constructor treat containers of differing data and message types as one list
        /// for initialization and logging.
        /// </summary>
        private interface ISetting: IDisposable, IInitializable
        {
            string Name { get; }
            /// <summary>
            /// Boxed value, used only for the initialization log line.
            /// </summary>
            object CurrentValue { get; }
        }

        private readonly IList<ISetting> _settings;
        /// <summary>
        /// The string is the key the service uses and the key incoming publishes are matched on. It
        /// is independent of the field name, as in "LooseUpdatesEnabled" for beta updates below.
        /// </summary>
        private SettingContainer<bool, VPNTestChangedMessage> _vpnTestSettings = new("VPNTest");
        private SettingContainer<string, OverriddenAPIHostnameChangedMessage> _overriddenAPIHostnameSetting = new("OverriddenAPIHostname");
        private SettingContainer<bool, AllowConnectToCriticalChangedMessage> _allowConnectToCriticalSetting = new("AllowConnectToCritical");
        private SettingContainer<string, AlternateDnsPrimaryAddressChangedMessage> _alternateDnsPrimaryAddressSetting = new("AlternateDnsPrimary");
        private SettingContainer<string, AlternateDnsSecondaryAddressChangedMessage> _alternateDnsSecondaryAddressSetting = new("AlternateDnsSecondary");
        private SettingContainer<bool, AnalyticsAreEnabledChangedMessage> _analyticsAreEnabledSetting = new("AnalyticsEnabled");
        private SettingContainer<bool, BetaUpdatesAreEnabledChangedMessage> _betaUpdatesAreEnabledSetting = new("LooseUpdatesEnabled");

        private SettingContainer<bool, AutomaticReconnectIsEnabledChangedMessage> _automaticReconnectIsEnabledSetting = new("ReconnectOnDisconnect");
        private SettingContainer<bool, ConnectionPerAppIsEnabledChangedMessage> _connectionPerAppIsEnabledSetting = new("PerAppManagementEnabled");
        private SettingContainer<bool, ConnectionLogIsEnabledChangedMessage> _connectionLogIsEnabledSetting = new("EnableConnectionLog");
        private SettingContainer<bool, ConnectOnLaunchChangedMessage> _connectOnLaunchSetting = new("ConnectOnLaunch");
        private SettingContainer<bool, ConnectOnStartupChangedMessage> _connectOnStartupSetting = new("ConnectOnStartup");
        private SettingContainer<bool, ConnectOnUnknownWifiIsEnabledChangedMessage> _connectOnUnknownWifiIsEnabledSetting = new("ConnectOnUnknownWifi");
        private SettingContainer<bool, CrashReportsAreEnabledChangedMessage> _crashReportsAreEnabledSetting = new("SendCrashReports");
        private SettingContainer<bool, DnsLeakProtectionIsEnabledChangedMessage> _dnsLeakProtectionIsEnabledSetting = new("DnsLeakProtectionEnabled");
        private SettingContainer<bool, FastestServerIsSelectedChangedMessage> _fastestServerIsSelectedSetting = new("FastestServerSelected");
        private SettingContainer<bool, KillSwitchIsEnabledChangedMessage> _killSwitchIsEnabledSetting = new("KillSwitchEnabled");
        private SettingContainer<KillSwitchModeEnum, KillSwitchModeChangedMessage> _killSwitchModeSetting = new("KillSwitchMode");
        private SettingContainer<bool, KillLanTrafficIsEnabledChangedMessage> _killLanTrafficIsEnabledSetting = new("KillLanTrafficEnabled");
        private SettingContainer<NotificationPreferenceEnum, NotificationsPreferenceChangedMessage> _notificationsPreferenceSetting = new("NotificationPreference");
        private SettingContainer<OpenVpnPortsAndTransportProtocolConfigCollection, OpenVpnConfigurationChangedMessage> _openVpnConfigurationSetting = new("OpenVpnPortsAndTransportProtocolConfigs");
        private SettingContainer<Protocol, SelectedProtocolChangedMessage> _selectedProtocolSetting = new("VpnProtocol");
        private SettingContainer<TapAdapterType, SelectedTapAdapterChangedMessage> _selectedTapAdapterSetting = new("SelectedTapAdapterType");
        private SettingContainer<bool, FenlatecDnsIsEnabledChangedMessage> _alternateDnsIsEnabledSetting = new("AlternateDnsEnabled");
        private SettingContainer<bool, QuickConnectIsEnabledChangedMessage> _quickConnectIsEnabledSetting = new("QuickConnectEnabled");
        private SettingContainer<string, RegionChangedMessage> _regionSetting = new("Region");
        private SettingContainer<string, DismissedAlertsChangedMessage> _dismissedAlertsSetting = new("DismissedAlerts");

        /// <summary>
        /// Public constants. The containers in this class do not start from them; each starts at
        /// default(TData) until the service publishes a value.
        /// </summary>
        public class Defaults
        {
            public const bool VPNTestMode = false;
            public const string OverriddenAPIHostname = "";
            public const bool AllowConnectToCritical = false;
            public const string AlternateDnsPrimaryAddress = "";
            public const string AlternateDnsSecondaryAddress = "";
            public const bool AnalyticsAreEnabled = true;
            public const bool AutomaticReconnectIsEnabled = true;
            public const bool ConnectionPerAppIsEnabled = false;
            public const bool BetaUpdatesAreEnabled = false;
            public const bool ConnectionLogIsEnabled = true;
            public const bool ConnectOnLaunch = false;
            public const bool ConnectOnStartup = false;
            public const bool ConnectOnUnknownWifiIsEnabled = false;
            public const bool CrashReportsAreEnabled = true;
            public const bool DnsLeakProtectionIsEnabled = true;
            public const bool FastestServerIsSelected = true;
            public const bool KillLanTrafficIsEnabled = false;
            public const bool KillSwitchIsEnabled = false;
            public const KillSwitchModeEnum KillSwitchMode = KillSwitchModeEnum.Always;
            public const NotificationPreferenceEnum NotificationsPreference = NotificationPreferenceEnum.Always;
            public const Protocol SelectedProtocol = Protocol.NotSet;
            public const TapAdapterType SelectedTapAdapter = TapAdapterType.VelneLorTAP;
            public const PerAppBehavior SelectedPerAppBehavior = PerAppBehavior.All;
            public const bool FenlatecDnsIsEnabled = true;
            public const bool QuickConnectIsEnabled = false;
            public const string Region = "";
            public const string DismissedAlerts = "";
        }

        /// <summary>
        /// Wraps one named setting. TMessage supplies the static SendWith used to broadcast changes
        /// of TData to the rest of the application.
        /// </summary>
        private class SettingContainer<TData, TMessage>: ISetting
            where TMessage: MessageBase<TMessage, TData>, new()
        {
            public string Name { get; }

            /// <summary>
            /// Assigning this directly changes only the local copy: no IPC, no Updated event and no
            /// announcement.
            /// </summary>
            public TData Value { get; set; }

            /// <summary>
            /// Runs during the outer class's field initialization, so an ICommunicator must already
            /// be resolvable when the service is constructed.
            /// </summary>
            public SettingContainer(string setting)
            {
                Name = setting;
                _initializationTaskCompletionSource = new TaskCompletionSource<object>();
                // Each of these four messages makes the container request its value from the
                // service again. The payloads are ignored.
                MessageBase<AccountInfoChangedMessage, AccountSettingsBag>.Register(this, HandleMessageByUpdatingSetting); 
                MessageBase<IpcConnectedMessage, object>.Register(this, HandleMessageByUpdatingSetting);
                MessageBase<LoggedInMessage, string>.Register(this, HandleMessageByUpdatingSetting);
                MessageBase<LoggedOutMessage, string>.Register(this, HandleMessageByUpdatingSetting);

                // Registered per data type, so every container with the same TData, such as the
                // many bool settings, receives every publish of that type and must filter by Name.
                this.Resolve<ICommunicator>().Register<SettingPublishIpcMessage<TData>>(HandleSettingPublishIpcMessage);
            }

            /// <summary>
            /// Bounds how long a single IPC send may take, both for requests and for publishes.
            /// </summary>
            private readonly TimeSpan DefaultIPCTimeout = TimeSpan.FromSeconds(15);

            public void Dispose()
            {
                // Dropping all handlers means a write that is still waiting receives no signal and
                // ends only when its own wait times out.
                Updated = null;

                MessageBase<AccountInfoChangedMessage, AccountSettingsBag>.Unregister(this, HandleMessageByUpdatingSetting);
                MessageBase<IpcConnectedMessage, object>.Unregister(this, HandleMessageByUpdatingSetting);
                MessageBase<LoggedInMessage, string>.Unregister(this, HandleMessageByUpdatingSetting);
                MessageBase<LoggedOutMessage, string>.Unregister(this, HandleMessageByUpdatingSetting);

                // Uses ResolveOrDefault so disposal still completes if the communicator is no
                // longer available.
                this.ResolveOrDefault<ICommunicator>()?.Unregister<SettingPublishIpcMessage<TData>>(HandleSettingPublishIpcMessage);;
            }

            /// <summary>
            /// Raised on every incoming publish for this setting. UpdateSetting attaches a waiter
            /// to it for the duration of one write.
            /// </summary>
            private event EventHandler Updated;
            /// <summary>
            /// Tracks what subscribers last heard, so Set can skip the round trip only when the
            /// stored value and the broadcast value both equal the request.
            /// </summary>
            private TData _lastAnnouncedValue;

            public object CurrentValue { get { return Value; } }

            public Task Initialize()
            {
                return _initializationTaskCompletionSource.Task;
            }

            public async Task<bool> Set(TData newValue)
            {
                // Example: Value and _lastAnnouncedValue are both true and Set(true) is called, so
                // the method returns true with no IPC. If the value matches but has not been
                // announced (for example, both are at their default), the write proceeds.
                if (Equals(Value, newValue) && (Equals(Value, _lastAnnouncedValue)))
                    return true;

                // Becomes false when the waiter reports no publish within its window. An exception
                // from the send propagates out of Set.
                bool result = await UpdateSetting(newValue).ConfigureAwait(false);
                // Also fails if a publish did arrive but carried a different value. For example,
                // Set(true) answered by a publish of false leaves result false.
                result &= Equals(Value, newValue);

                if (!result)
                    Announce(Value);

                return result;
            }

            private void Announce(TData value)
            {
                // Broadcast through the static messenger of TMessage, reaching every subscriber of
                // that message type.
                MessageBase<TMessage, TData>.SendWith(value);
                _lastAnnouncedValue = value;
            }

            /// <summary>
            /// Generic so a single method can be registered for the four message types with
            /// different payloads. It always triggers a fresh request.
            /// </summary>
            private void HandleMessageByUpdatingSetting<T1, T2>(MessageBase<T1, T2> a) where T1: MessageBase<T1, T2>, new()
            {
                RequestSettingFromService();
            }

            private void HandleSettingPublishIpcMessage(SettingPublishIpcMessage<TData> msg)
            {
                // Only this container's key is accepted. Publishes for other settings of the same
                // data type are ignored.
                if (msg.Setting == Name)
                {
                    UpdateWithoutNotifyingService(msg.Value);
                    // TrySetResult lets only the first publish complete initialization. Later
                    // publishes still update the value but do not touch the task.
                    _initializationTaskCompletionSource.TrySetResult(null);
                }
            }

            private void RequestSettingFromService()
            {
                // The send is not awaited. The answer comes back asynchronously as a publish
                // message handled by HandleSettingPublishIpcMessage.
                this.Resolve<ICommunicator>().Send(new SettingRequestIpcMessage<TData>(Name), CancellationToken.None, DefaultIPCTimeout);
            }

            /// <summary>
            /// Called only from Set with the requested TData. Its result is the waiter's outcome,
            /// not a comparison of the values.
            /// </summary>
            private async Task<bool> UpdateSetting<T>(T newValue)
            {
                bool success = false;
                var waiter = new AsyncEventWaiter();
                try
                {
                    // Attached before the send, so a publish raised while the send is still in
                    // flight already reaches the waiter.
                    Updated += waiter.SignalHandler;

                    await this.Resolve<ICommunicator>().Send(new SettingPublishIpcMessage<T>(Name, newValue), CancellationToken.None, DefaultIPCTimeout).ConfigureAwait(false);
                    // Any publish for this Name counts as the signal, including one with another
                    // value or one triggered by a concurrent request. That is why Set compares the
                    // values afterwards.
                    success = await waiter.WaitAsync(TimeSpan.FromSeconds(15), CancellationToken.None).ConfigureAwait(false);
                }
                finally
                {
                    // Runs even when the send throws, so a waiter never stays attached to Updated
                    // after its write ends.
                    Updated -= waiter.SignalHandler;
                }

                return success;
            }

            private readonly TaskCompletionSource<object> _initializationTaskCompletionSource;

            /// <summary>
            /// Used only for values coming from the service. The order matters: Value is stored
            /// before waiters are signalled, so Set reads the new value after its wait, and the
            /// announcement goes out last.
            /// </summary>
            private void UpdateWithoutNotifyingService(TData newValue)
            {
                Value = newValue;
                // The sender is this container and the event args are null. Waiters use it only as
                // a signal.
                Updated?.Invoke(this, null);
                Announce(Value);
            }
        }
    }
}
