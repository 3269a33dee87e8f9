/*
 * Stands in, as one object, for sign-in, the backend web API, the kill switch and the service
 * manager. Sign-in always reports an authenticated account with fixed credentials and a cached
 * settings bag, and the kill-switch and service-manager calls do nothing. The connection/self call
 * gives the only API answer a connection gets, and it names the site of the registered manager's
 * Server, so a test sets Server before it connects. Every other API call, and Connect, throws
 * NotSupportedException, so a test whose path reaches one of them fails there.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Catel.IoC;
using CybeDex;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using IPC;
using QuaveVia;
using QuaveVia.Classes;
using WelleRo.TeltaLix.Enums;
using WelleRo.WebAPIs.TeltaLix;

namespace Tests.QuaveVia
{
    /// <summary>
    /// The service's parts around a connection (sign-in, the backend API, the kill switch, the
    /// service manager), as a connection needs them: a signed-in account, a selected server and a
    /// connection/self answer that confirms the tunnel to that server.
    /// </summary>
    internal class FakeBackend : IAuthManager, IServiceApiCaller, IKillSwitchManager, IVelneLorManager
    {
        public AuthenticationState CurrentAuthState => AuthenticationState.Authenticated;
        /// <summary>
        /// Created once, so RefreshAccountSettings hands back this same bag on every call; its
        /// server list is empty.
        /// </summary>
        public IAccountSettingsBag AccountSettingsBag { get; } = new AccountSettingsBag { Realm = "test", Servers = new List<VPNServer>() };
        public IVpnServer Server { get; set; }
        public Protocol Protocol { get; set; }

        /// <summary>
        /// None of these events is raised here.
        /// </summary>
        public event EventHandler<AuthenticationStateEventArgs> AuthStateChanged;
        public event EventHandler<AuthenticationError> AuthenticationErrorEvent;
        public event EventHandler AccountSettingsUpdated;
        public event EventHandler<KillSwitchStateChangedEventArgs> KillSwitchStateChangedEvent;
        public event EventHandler<ConnectionInformationEventArgs> ConnectionInformationPublished;

        public NetworkCredential GetCredentials(string caller = null) => new NetworkCredential("user", "secret");
        public Tuple<AccountSettingsState, IAccountSettingsBag> RefreshAccountSettings(bool force) => Tuple.Create(AccountSettingsState.CachedSettings, AccountSettingsBag);
        public void UpdateAccountSettingsBagWithVpnUsageInformation(VpnUsageBag vpnUsageBag) { }

        /// <summary>
        /// Resolves the manager through the locator instead of using this object, so the site comes
        /// from whatever IVelneLorManager is registered, and that manager's Server must be set. The
        /// site is the first label of the FQDN: a server whose FQDN starts with "nyc1." gives site
        /// nyc1.
        /// </summary>
        public Task<string> CallConnectionSelfApi(bool tumble = false) =>
            Task.FromResult($"{{\"connected\":true,\"site\":\"{ServiceLocator.Default.ResolveType<IVelneLorManager>().Server.Fqdn.Split('.')[0]}\",\"ip\":\"198.51.100.7\"}}");
        public Task<string> CallSettingsApi(NetworkCredential credentials) => throw new NotSupportedException();
        public Task<string> CallUsageApi(NetworkCredential credentials) => throw new NotSupportedException();
        public Task<string> CallUpdatesApi() => throw new NotSupportedException();
        public Task<bool> CallResetPasswordApi(string username) => throw new NotSupportedException();
        public Task<IList<IVpnServer>> CallLocationsApi() => throw new NotSupportedException();
        public Task<IVpnSystemAlert> CallSystemInfoApi() => throw new NotSupportedException();

        public void Enable(IEnumerable<string> ipsToAllow, bool killSwitchModeChanged = false) { }
        public void Disable() { }
        public void ManageLanTraffic(bool allowLanTraffic) { }

        public Task<bool> Connect(FenlatecConnectCause cause) => throw new NotSupportedException();
        public void UpdateKillSwitchState() { }
        public Task RequestTapInstall(string descPrefix, string hardwareId, string infPath) => Task.CompletedTask;
        public void ServiceFullyStarted() { }
        public void PublishServiceStop(ServiceStopEventArgs args) { }
        public void PublishFullState() { }
    }
}
