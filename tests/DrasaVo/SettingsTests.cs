/*
 * Round-trips the service-kept settings through ISimpleSettingsService, and checks that the
 * interface's UI culture reaches the service. RoundTrip subscribes for the matching message, calls
 * the setter, reads the getter and then awaits the announcement, and one test runs it for each
 * setting in turn. Two settings do not fit that shape: Fenlatec DNS, whose message carries a value
 * other than the one set, and the OpenVPN configuration, which is sent as a changed object. The
 * language test swaps DefaultThreadCurrentUICulture around the start and restores it in finally.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Catel.Messaging;
using CybeDex;
using CybeDex.Enums;
using DrasaVo.Core.Services;
using DrasaVo.Messages.SettingsMessages;
using IPC.Messages;
using JaltaVan.Channels;
using Tests.QuaveVia;
using WelleRo.Utilities;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The settings that the service keeps, through the interface's settings service, and the
    /// interface's language, on the started service.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        private readonly UiHost _ui = new UiHost(new ServiceHost());

        public void Dispose()
        {
            _ui.Dispose();
        }

        /// <summary>
        /// Sets the value through the settings service, which succeeds once the service echoes
        /// it; the service's value is then read and announced by its message.
        /// </summary>
        private static async Task RoundTrip<TMessage, T>(ISimpleSettingsService settings, Func<ISimpleSettingsService, T, Task<bool>> set,
            Func<ISimpleSettingsService, T> get, T value)
            where TMessage : MessageBase<TMessage, T>, new()
        {
            // Subscribed before the setter and filtered on the value, so an announcement of
            // another value does not complete it; Equals here is object.Equals, which compares the
            // boxed bool, string and enum values by value.
            var announced = UiHost.Next<TMessage, T>(data => Equals(data, value));

            // The message type's name is the failure text, so a failed setter names the setting.
            Assert.True(await set(settings, value), typeof(TMessage).Name);

            // The read comes after the setter's task has completed, and the failure text shows the
            // value actually read next to the message type.
            Assert.True(Equals(value, get(settings)), $"{typeof(TMessage).Name}: {get(settings)}");
            await announced;
        }

        [Fact]
        public async Task Each_setting_goes_to_the_service_comes_back_and_is_announced()
        {
            await _ui.Start();
            var settings = _ui.Resolve<ISimpleSettingsService>();
            // The ports come as the service has them, each one of the allowed ports (read first).
            var ports = settings.OpenVpnConfiguration[Protocol.OpenVPN256];
            Assert.True(ports.AllowedPorts.Contains(ports.SelectedAutomaticPort) && ports.AllowedPorts.Contains(ports.SelectedManualPort),
                $"ports {ports.SelectedAutomaticPort} and {ports.SelectedManualPort}");
            // Automatic selection is turned off on the object that SerializableObjectCopier.Copy
            // returns, and that object is sent at the end; the final assertions read the service's
            // configuration again to see whether the change came back.
            var openVpn = SerializableObjectCopier.Copy(settings.OpenVpnConfiguration);
            openVpn[Protocol.OpenVPN256].AutomaticPortSelection = false;

            // Each call awaits its own setting's echo and message before the next call starts, so
            // a failure stops at the first setting that did not come back.
            await RoundTrip<VPNTestChangedMessage, bool>(settings, (s, v) => s.SetVPNTest(v), s => s.VPNTest, true);
            await RoundTrip<OverriddenAPIHostnameChangedMessage, string>(settings, (s, v) => s.SetOverriddenAPIHostname(v), s => s.OverriddenAPIHostname, "api.test");
            await RoundTrip<AllowConnectToCriticalChangedMessage, bool>(settings, (s, v) => s.SetAllowConnectToCritical(v), s => s.AllowConnectToCritical, true);
            await RoundTrip<AlternateDnsPrimaryAddressChangedMessage, string>(settings, (s, v) => s.SetAlternateDnsPrimaryAddress(v), s => s.AlternateDnsPrimaryAddress, "127.0.0.53");
            await RoundTrip<AlternateDnsSecondaryAddressChangedMessage, string>(settings, (s, v) => s.SetAlternateDnsSecondaryAddress(v), s => s.AlternateDnsSecondaryAddress, "127.0.0.54");
            await RoundTrip<AnalyticsAreEnabledChangedMessage, bool>(settings, (s, v) => s.SetAnalyticsAreEnabled(v), s => s.AnalyticsAreEnabled, false);
            await RoundTrip<BetaUpdatesAreEnabledChangedMessage, bool>(settings, (s, v) => s.SetBetaUpdatesAreEnabled(v), s => s.BetaUpdatesAreEnabled, true);
            await RoundTrip<AutomaticReconnectIsEnabledChangedMessage, bool>(settings, (s, v) => s.SetAutomaticReconnectIsEnabled(v), s => s.AutomaticReconnectIsEnabled, false);
            await RoundTrip<ConnectionPerAppIsEnabledChangedMessage, bool>(settings, (s, v) => s.SetConnectionPerAppIsEnabled(v), s => s.ConnectionPerAppIsEnabled, true);
            await RoundTrip<ConnectionLogIsEnabledChangedMessage, bool>(settings, (s, v) => s.SetConnectionLogIsEnabled(v), s => s.ConnectionLogIsEnabled, false);
            await RoundTrip<ConnectOnLaunchChangedMessage, bool>(settings, (s, v) => s.SetConnectOnLaunch(v), s => s.ConnectOnLaunch, true);
            await RoundTrip<ConnectOnStartupChangedMessage, bool>(settings, (s, v) => s.SetConnectOnStartup(v), s => s.ConnectOnStartup, true);
            await RoundTrip<ConnectOnUnknownWifiIsEnabledChangedMessage, bool>(settings, (s, v) => s.SetConnectOnUnknownWifiIsEnabled(v), s => s.ConnectOnUnknownWifiIsEnabled, true);
            await RoundTrip<CrashReportsAreEnabledChangedMessage, bool>(settings, (s, v) => s.SetCrashReportsAreEnabled(v), s => s.CrashReportsAreEnabled, false);
            await RoundTrip<DnsLeakProtectionIsEnabledChangedMessage, bool>(settings, (s, v) => s.SetDnsLeakProtectionIsEnabled(v), s => s.DnsLeakProtectionIsEnabled, false);
            await RoundTrip<FastestServerIsSelectedChangedMessage, bool>(settings, (s, v) => s.SetFastestServerIsSelected(v), s => s.FastestServerIsSelected, false);
            await RoundTrip<KillSwitchModeChangedMessage, KillSwitchModeEnum>(settings, (s, v) => s.SetKillSwitchMode(v), s => s.KillSwitchMode, KillSwitchModeEnum.ApplicationMode);
            await RoundTrip<KillLanTrafficIsEnabledChangedMessage, bool>(settings, (s, v) => s.SetKillLanTrafficIsEnabled(v), s => s.KillLanTrafficIsEnabled, true);
            await RoundTrip<KillSwitchIsEnabledChangedMessage, bool>(settings, (s, v) => s.SetKillSwitchIsEnabled(v), s => s.KillSwitchIsEnabled, true);
            await RoundTrip<NotificationsPreferenceChangedMessage, NotificationPreferenceEnum>(settings, (s, v) => s.SetNotificationsPreference(v), s => s.NotificationsPreference, NotificationPreferenceEnum.NotifyNone);
            await RoundTrip<SelectedProtocolChangedMessage, Protocol>(settings, (s, v) => s.SetSelectedProtocol(v), s => s.SelectedProtocol, Protocol.IKEv2);
            await RoundTrip<SelectedTapAdapterChangedMessage, TapAdapterType>(settings, (s, v) => s.SetSelectedTapAdapter(v), s => s.SelectedTapAdapter, TapAdapterType.TAP_Windows);
            await RoundTrip<QuickConnectIsEnabledChangedMessage, bool>(settings, (s, v) => s.SetQuickConnectIsEnabled(v), s => s.QuickConnectIsEnabled, true);
            await RoundTrip<RegionChangedMessage, string>(settings, (s, v) => s.SetRegion(v), s => s.Region, "Europe");
            await RoundTrip<DismissedAlertsChangedMessage, string>(settings, (s, v) => s.SetDismissedAlerts(v), s => s.DismissedAlerts, "1");
            // Fenlatec DNS is on while the service's alternate DNS is off; the message carries the
            // service's value.
            var alternateDns = UiHost.Next<FenlatecDnsIsEnabledChangedMessage, bool>(data => data);
            // The setter must succeed and the getter must read false, yet the awaited message must
            // carry true, so this setting cannot go through RoundTrip.
            Assert.True(await settings.SetFenlatecDnsIsEnabled(false), "Fenlatec DNS");
            Assert.False(settings.FenlatecDnsIsEnabled);
            await alternateDns;
            // Matches only a configuration whose OpenVPN256 entry has automatic selection off,
            // which is the change made above.
            var changedConfiguration = UiHost.Next<OpenVpnConfigurationChangedMessage, OpenVpnPortsAndTransportProtocolConfigCollection>(
                data => !data[Protocol.OpenVPN256].AutomaticPortSelection);
            Assert.True(await settings.SetOpenVpnConfiguration(openVpn), "OpenVPN configuration");
            Assert.False(settings.OpenVpnConfiguration[Protocol.OpenVPN256].AutomaticPortSelection);
            await changedConfiguration;
        }

        [Fact]
        public async Task The_interfaces_language_is_given_to_the_service_when_it_connects()
        {
            // Saved so that finally can restore the process-wide default for later tests.
            var culture = CultureInfo.DefaultThreadCurrentUICulture;
            // Set before Start, since the test expects the service to already hold de-DE when it
            // is asked.
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("de-DE");
            try
            {
                await _ui.Start();
                var communicator = _ui.Resolve<ICommunicator>();
                // Registered before the request is sent, so the reply cannot arrive unobserved;
                // TrySetResult ignores any later publish.
                var language = new TaskCompletionSource<CultureInfo>();
                communicator.Register<SettingPublishIpcMessage<CultureInfo>>(message => language.TrySetResult(message.Value));

                // Asks the service for its UiLanguage setting; the answer comes back as the
                // SettingPublishIpcMessage handled above, not as the result of Send.
                await communicator.Send(new SettingRequestIpcMessage<CultureInfo>("UiLanguage"), CancellationToken.None, ServiceHost.Timeout);

                // Compared by culture name, because the value arrives as a new CultureInfo from
                // the service.
                Assert.Equal("de-DE", (await ServiceHost.Within(language.Task, "the service's UI language")).Name);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
        }
    }
}
