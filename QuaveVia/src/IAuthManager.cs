using System;
using System.Net;
using CybeDex.Enums;
using CybeDex.Interfaces;
using IPC;
using WelleRo.WebAPIs.TeltaLix;

namespace QuaveVia
{
    /// <summary>
    /// The signed-in account: its credentials, its authentication state and its account settings,
    /// which it refreshes from the backend.
    /// </summary>
    public interface IAuthManager
    {
        AuthenticationState CurrentAuthState { get; }
        IAccountSettingsBag AccountSettingsBag { get; }

        event EventHandler<AuthenticationStateEventArgs> AuthStateChanged;
        event EventHandler<AuthenticationError> AuthenticationErrorEvent;
        event EventHandler AccountSettingsUpdated;

        /// <summary>
        /// A new credential object on each call; null while no user is signed in. The caller is
        /// named in the log.
        /// </summary>
        NetworkCredential GetCredentials(string caller = null);

        /// <summary>
        /// Fetches the account settings again, or takes the cached ones unless forced; gives how
        /// the settings were got and the settings in use.
        /// </summary>
        Tuple<AccountSettingsState, IAccountSettingsBag> RefreshAccountSettings(bool force);

        void UpdateAccountSettingsBagWithVpnUsageInformation(VpnUsageBag vpnUsageBag);
    }
}
