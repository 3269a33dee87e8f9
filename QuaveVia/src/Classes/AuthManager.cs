/*
 * Keeps the sign-in state and the settings bag reference, both set only through SetAccount, and
 * the stored credentials, written only through SetCredentials. The constructor registers the IPC
 * handlers and, when credentials are stored, fetches the settings at once. RefreshAccountSettings
 * and the login handler both fetch through TryFetchAccountSettings, which blocks until the
 * settings API answers and turns failures into an AuthenticationError. Refresh, login and logout
 * hold _lock while they change state, so a fetch and the credential write that follows it happen
 * together. The password is Base64-encoded and DPAPI-protected both in the login message and in
 * the settings.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CybeDex;
using CybeDex.Enums;
using CybeDex.Interfaces;
using IPC;
using IPC.Messages;
using IPC.Messages.Account;
using JaltaVan.Channels;
using JaltaVan.Messaging;
using Log;
using QuaveVia.Properties;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using WelleRo.WebAPIs.TeltaLix;

namespace QuaveVia.Classes
{
    /// <summary>
    /// The signed-in account. Its user name and password are kept in the service settings (the
    /// password encoded with the data protection API for this machine, the user name as entropy,
    /// as the user interface sends it), so the user stays signed in across restarts; its account
    /// settings are kept in memory and fetched again at the start. It answers the user interface's
    /// login, logout and reset-password requests and tells every client of a login or logout.
    /// Made after the IPC manager (it registers its handlers on the ICommunicator).
    /// </summary>
    public class AuthManager : IAuthManager
    {
        /// <summary>
        /// Serializes a fetch with the credential and account changes that depend on it; every
        /// SetAccount call is made while it is held, so event handlers run under it too.
        /// </summary>
        private readonly object _lock = new object();
        private AuthenticationState _currentAuthState = AuthenticationState.NoCredentials;
        private IAccountSettingsBag _accountSettingsBag;

        public AuthManager()
        {
            // The handlers are registered before the stored-credentials check, so login requests
            // are answered even when nobody is signed in yet.
            var communicator = this.Resolve<ICommunicator>();
            communicator.Register<LoginRequestIpcMessage>((msg, tag) => HandleLoginRequestMessage(msg, tag), null);
            communicator.Register<LogoutRequestIpcMessage>((msg, tag) => HandleLogoutRequestMessage(msg, tag), null);
            communicator.Register<ResetPasswordIpcMessage>(msg => HandleResetPasswordMessage(msg));

            if (string.IsNullOrEmpty(Settings.Username) || string.IsNullOrEmpty(Settings.Password))
                return;
            // The state stays UnknownCredentials if the API cannot be reached: only a successful
            // fetch moves it to Authenticated, and only a 401 moves it to NotAuthenticated.
            _currentAuthState = AuthenticationState.UnknownCredentials;
            // Forced and synchronous, so construction waits until the settings API answers or
            // fails.
            RefreshAccountSettings(true);
        }

        public AuthenticationState CurrentAuthState => _currentAuthState;
        public IAccountSettingsBag AccountSettingsBag => _accountSettingsBag;

        public event EventHandler<AuthenticationStateEventArgs> AuthStateChanged;
        public event EventHandler<AuthenticationError> AuthenticationErrorEvent;
        public event EventHandler AccountSettingsUpdated;

        private IServiceSettings Settings => this.Resolve<IServiceSettings>();
        private ILogger Logger => this.Resolve<ILogger>();

        public NetworkCredential GetCredentials(string caller = null)
        {
            Logger.Log(AlertLevels.Debug, $"Credentials asked for by {caller ?? "the connection manager"}");
            var settings = Settings;
            // Only NoCredentials yields null; the other states still read the stored pair.
            if (_currentAuthState == AuthenticationState.NoCredentials)
                return null;
            // The user name is the entropy, so it must match the one used in Protect, or
            // ProtectedData.Unprotect throws a CryptographicException.
            return new NetworkCredential(settings.Username, Unprotect(settings.Password, settings.Username, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// Unless forced, the settings in memory are taken. A backend that cannot be reached keeps
        /// them (CachedSettings); refused credentials sign the user out (Error).
        /// </summary>
        public Tuple<AccountSettingsState, IAccountSettingsBag> RefreshAccountSettings(bool force)
        {
            lock (_lock)
            {
                var credentials = GetCredentials(nameof(RefreshAccountSettings));
                if (credentials == null)
                    return Tuple.Create(AccountSettingsState.NoSettings, (IAccountSettingsBag)null);
                // Non-forced calls return the bag in memory without calling the API; here
                // CachedSettings means no request was made.
                if (!force && _accountSettingsBag != null)
                    return Tuple.Create(AccountSettingsState.CachedSettings, _accountSettingsBag);

                var error = TryFetchAccountSettings(credentials, out var accountSettingsBag);
                if (error == null)
                {
                    SetAccount(AuthenticationState.Authenticated, accountSettingsBag);
                    return Tuple.Create(AccountSettingsState.UpdatedSettings, accountSettingsBag);
                }

                // Raised for every failed fetch, before the outcome is decided, while _lock is
                // held.
                AuthenticationErrorEvent?.Invoke(this, error.Value);
                if (error == AuthenticationError.InvalidCredentials)
                {
                    Logger.Log(AlertLevels.Warn, $"The credentials of {credentials.UserName} were refused; signing out");
                    SetCredentials(null, null);
                    SetAccount(AuthenticationState.NotAuthenticated, null);
                    return Tuple.Create(AccountSettingsState.Error, (IAccountSettingsBag)null);
                }
                // Unreachable or unknown failures leave the state and the old bag alone: with a
                // bag already held the caller gets CachedSettings, with none it gets Error.
                return Tuple.Create(_accountSettingsBag == null ? AccountSettingsState.Error : AccountSettingsState.CachedSettings, _accountSettingsBag);
            }
        }

        public void UpdateAccountSettingsBagWithVpnUsageInformation(VpnUsageBag vpnUsageBag)
        {
            // Only the concrete AccountSettingsBag has a settable RemainingBytes; with no bag, or
            // another implementation, the usage update is dropped and no event is raised.
            if (!(_accountSettingsBag is AccountSettingsBag accountSettingsBag))
                return;
            // A negative count such as -512 becomes 0 rather than wrapping to a huge value in the
            // cast to ulong.
            accountSettingsBag.RemainingBytes = (ulong)Math.Max(0, vpnUsageBag.RemainingBytes);
            AccountSettingsUpdated?.Invoke(this, EventArgs.Empty);
        }

        private async Task HandleLoginRequestMessage(LoginRequestIpcMessage msg, Tag tag)
        {
            // Stays UnknownFailure when anything throws first, such as a password that is not
            // valid Base64 or cannot be unprotected with the given name and scope.
            var result = LoginResponseIpcMessage.LoginResult.UnknownFailure;
            IAccountSettingsBag accountSettingsBag = null;
            try
            {
                // The user interface chooses the scope, defaulting to LocalMachine. The password
                // is protected again with LocalMachine below, because GetCredentials unprotects
                // only with that scope.
                var password = Unprotect(msg.EncodedPassword, msg.Username, msg.PasswordProtectionScope ?? DataProtectionScope.LocalMachine);
                // TryFetchAccountSettings blocks on the HTTP call, and C# forbids await inside a
                // lock. The fetch and the credential write therefore run together on a pool
                // thread.
                var error = await Task.Run(() =>
                {
                    lock (_lock)
                    {
                        var fetchError = TryFetchAccountSettings(new NetworkCredential(msg.Username, password), out accountSettingsBag);
                        if (fetchError == null)
                        {
                            SetCredentials(msg.Username, Protect(password, msg.Username));
                            SetAccount(AuthenticationState.Authenticated, accountSettingsBag);
                        }
                        return fetchError;
                    }
                }).ConfigureAwait(false);

                // Null gives Success, InvalidCredentials gives InvalidCredentials,
                // ServerUnreachable gives NoResponseFromServer, and Unknown gives UnknownFailure.
                // Unlike RefreshAccountSettings, a failed login leaves the stored credentials and
                // state as they were.
                result = error == null ? LoginResponseIpcMessage.LoginResult.Success
                    : error == AuthenticationError.InvalidCredentials ? LoginResponseIpcMessage.LoginResult.InvalidCredentials
                    : error == AuthenticationError.ServerUnreachable ? LoginResponseIpcMessage.LoginResult.NoResponseFromServer
                    : LoginResponseIpcMessage.LoginResult.UnknownFailure;
                if (error != null)
                    AuthenticationErrorEvent?.Invoke(this, error.Value);
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Error, $"Login of {msg.Username} failed: {e}");
            }

            Logger.Log(AlertLevels.Info, $"Login of {msg.Username}: {result}");
            var communicator = this.Resolve<ICommunicator>();
            // The tag sends the reply back to the requester. The bag is null after any failure,
            // and also when it is not the concrete AccountSettingsBag.
            await communicator.Send(new LoginResponseIpcMessage(result, msg.Username, accountSettingsBag as AccountSettingsBag), CancellationToken.None, TimeSpan.FromSeconds(15), tag).ConfigureAwait(false);
            if (result == LoginResponseIpcMessage.LoginResult.Success)
                await communicator.Send(new LoginEventIpcMessage(LoginEvent.Login, msg.Username), CancellationToken.None, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
        }

        /// <summary>
        /// A connection is ended first.
        /// </summary>
        private async Task HandleLogoutRequestMessage(LogoutRequestIpcMessage msg, Tag tag)
        {
            // Read before the credentials are cleared, so the logout event can still name the
            // user.
            var username = Settings.Username;
            var succeeded = false;
            try
            {
                var connectionManager = this.Resolve<IFenlatecConnectionManager>();
                // If Disconnect throws, the catch skips the clearing below, the credentials stay
                // stored and the reply reports failure.
                if (connectionManager.CurrentState.Status != ConnectionStatus.Disconnected)
                    await connectionManager.Disconnect(FenlatecDisconnectCause.UserInitiated).ConfigureAwait(false);

                lock (_lock)
                {
                    SetCredentials(null, null);
                    // From here on GetCredentials returns null.
                    SetAccount(AuthenticationState.NoCredentials, null);
                }
                succeeded = true;
                Logger.Log(AlertLevels.Info, $"Logged out {username}");
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Error, $"Logout of {username} failed: {e}");
            }

            var communicator = this.Resolve<ICommunicator>();
            await communicator.Send(new LogoutResponseIpcMessage(succeeded), CancellationToken.None, TimeSpan.FromSeconds(15), tag).ConfigureAwait(false);
            if (succeeded)
                await communicator.Send(new LoginEventIpcMessage(LoginEvent.Logout, username), CancellationToken.None, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
        }

        /// <summary>
        /// No reply is sent for a reset request; the API's answer is only logged.
        /// </summary>
        private async Task HandleResetPasswordMessage(ResetPasswordIpcMessage msg)
        {
            var requested = await this.Resolve<IServiceApiCaller>().CallResetPasswordApi(msg.Username).ConfigureAwait(false);
            Logger.Log(requested ? AlertLevels.Info : AlertLevels.Warn, $"Password reset of {msg.Username} {(requested ? "requested" : "failed")}");
        }

        /// <summary>
        /// Null when the settings were fetched, else why not.
        /// </summary>
        private AuthenticationError? TryFetchAccountSettings(NetworkCredential credentials, out IAccountSettingsBag accountSettingsBag)
        {
            // Set first so the caller sees null on every failure path, including the catches.
            accountSettingsBag = null;
            try
            {
                var provider = this.Resolve<IAccountSettingsProvider>();
                var fetched = provider.FetchAccountSettingsAsync(credentials).GetAwaiter().GetResult();
                // With the provider in this program, JSON that cannot be read comes back as Error
                // instead of throwing, and ends as Unknown.
                if (fetched.Item2 != AccountSettingsState.UpdatedSettings)
                    return AuthenticationError.Unknown;
                // The provider hands back JSON, not a bag, so it is parsed a second time here.
                accountSettingsBag = provider.CreateAccountSettingsBag(fetched.Item1);
                return null;
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only a 401 counts as refused credentials. A WebException carrying any other
                // response, such as a 500, skips the next filter and ends as Unknown in the last
                // catch.
                return AuthenticationError.InvalidCredentials;
            }
            catch (WebException e) when (e.Response == null)
            {
                // A null response means no HTTP answer arrived at all, as with a name that does
                // not resolve or a refused connection.
                Logger.Log(AlertLevels.Warn, $"The account settings API cannot be reached: {e.Message}");
                return AuthenticationError.ServerUnreachable;
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Error, $"Fetching the account settings of {credentials.UserName} failed: {e}");
                return AuthenticationError.Unknown;
            }
        }

        private void SetCredentials(string username, string encodedPassword)
        {
            var settings = Settings;
            // Empty strings, never null, are stored; at the next start the constructor's
            // IsNullOrEmpty check reads them as signed out.
            settings.Username = username ?? "";
            settings.Password = encodedPassword ?? "";
            settings.Save();
        }

        private void SetAccount(AuthenticationState state, IAccountSettingsBag accountSettingsBag)
        {
            var oldState = _currentAuthState;
            // Both fields are written before any event, so handlers see the new values.
            _accountSettingsBag = accountSettingsBag;
            _currentAuthState = state;
            // AccountSettingsUpdated is raised on every call, AuthStateChanged only when the state
            // really changes.
            AccountSettingsUpdated?.Invoke(this, EventArgs.Empty);
            if (oldState != state)
                AuthStateChanged?.Invoke(this, new AuthenticationStateEventArgs(oldState, state));
        }

        /// <summary>
        /// The DPAPI blob is Base64-encoded so it fits a string setting. LocalMachine scope lets
        /// any account on this machine decrypt it, given the same user name as entropy.
        /// </summary>
        private static string Protect(string password, string username) =>
            Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(username), DataProtectionScope.LocalMachine));

        /// <summary>
        /// A null user name becomes empty entropy, because Encoding.GetBytes throws on null.
        /// </summary>
        private static string Unprotect(string encodedPassword, string username, DataProtectionScope scope) =>
            Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encodedPassword), Encoding.UTF8.GetBytes(username ?? ""), scope));
    }
}
