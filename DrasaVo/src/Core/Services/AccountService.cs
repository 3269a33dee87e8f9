/*
 * Tracks which user is logged in and that user's account settings on the UI side, kept in step
 * with a service over IPC. Login and Logout send request messages and await replies. The service
 * also pushes login events and account-state messages, which the handlers apply to CurrentUser and
 * AccountInfo. The CurrentUser setter is where LoggedIn and LoggedOut messages are sent and a new
 * account state is requested, so each path that changes the user passes through it. Refresh
 * requests only ask the service to publish; their answer comes back as a separate account-state
 * message.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Catel.Messaging;
using JaltaVan.Channels;
using WelleRo.Threading;
using WelleRo.Utilities;
using WelleRo.Utilities.Exceptions;
using CybeDex;
using Log;
using IPC.Messages.Account;
using DrasaVo.Enums;
using DrasaVo.Messages;

namespace DrasaVo.Core.Services
{
    public class AccountService : IAccountService, IInitializable
    {
        /// <summary>
        /// Guards the check-and-set of _loginIsExecuting in Login, so two concurrent calls cannot
        /// both pass the check and start a login.
        /// </summary>
        private readonly object _syncObject = new object();
        private readonly ExceptionFormatter _exFormatter = new ExceptionFormatter();
        private readonly TaskCompletionSource<object> _initializationTaskCompletionSource = new TaskCompletionSource<object>();
        private readonly SingletonTask<bool> _logoutTask;
        private AccountSettingsBag _accountInfo;
        /// <summary>
        /// Read and written only under _syncObject; it is true while a LoginAsync call started by
        /// Login is running.
        /// </summary>
        private bool _loginIsExecuting;
        private string _currentUser;

        public AccountService()
        {
            _logoutTask = new SingletonTask<bool>(LogoutAsync);
            {
                // On each IPC connection, ask the service to publish the account state again. The
                // task is not awaited, and RefreshAccountStateAsync catches its own exceptions.
                Catel.Messaging.MessageBase<DrasaVo.Messages.IpcConnectedMessage, object>.Register(this, delegate (DrasaVo.Messages.IpcConnectedMessage msg)
                {
                    RefreshAccountStateAsync(default(CancellationToken?));
                }, null);
                // The communicator is resolved in the constructor, so it must already be
                // registered when this service is created. Both handlers run for messages pushed
                // by the service, not only for replies to our requests.
                JaltaVan.Channels.ICommunicator communicator = this.Resolve<JaltaVan.Channels.ICommunicator>();
                communicator.Register(new System.Action<IPC.Messages.Account.LoginEventIpcMessage>(OnLoginEventMessage));
                communicator.Register(new System.Action<IPC.Messages.Account.PublishAccountStateIpcMessage>(OnPublishAccountStateMessage));
            }
        }

        public AccountSettingsBag AccountInfo
        {
            get
            {
                return this._accountInfo;
            }
            set
            {
                AccountSettingsBag oldAccountInfo = this._accountInfo;
                AccountSettingsBag newAccountInfo = value;
                // Assigning a value equal to the current one under == does nothing, so no log
                // entry and no AccountInfoChangedMessage are produced.
                if (oldAccountInfo == newAccountInfo)
                {
                    return;
                }
                this.Resolve<ILogger>().Log(AlertLevels.Debug, "Replaced account state for user `" + (oldAccountInfo?.CanonicalUserName) + "` with account info for user `" + (newAccountInfo?.CanonicalUserName) + "`");
                this._accountInfo = newAccountInfo;
                // Subscribers receive the new value, which is null when the CurrentUser setter
                // clears the account info for a user who is leaving.
                DrasaVo.Messages.AccountInfoChangedMessage.SendWith(newAccountInfo, null);
            }
        }

        /// <summary>
        /// Null and empty are both stored as "no user", and the getter reports either one as null.
        /// </summary>
        public string CurrentUser
        {
            get
            {
                string currentUser = this._currentUser;
                if (string.IsNullOrEmpty(currentUser))
                {
                    return null;
                }
                return currentUser;
            }
            private set
            {
                string currentUser = CurrentUser;
                // Normalising empty to null keeps a change from "" to null, or back, from counting
                // as a login or logout.
                string newCurrentUser = (!string.IsNullOrEmpty(value)) ? value : null;
                if (newCurrentUser == currentUser)
                {
                    return;
                }
                // The previous user's account info is cleared first, so
                // AccountInfoChangedMessage(null) goes out before LoggedOutMessage.
                if (currentUser != null)
                {
                    AccountInfo = null;
                }
                this._currentUser = newCurrentUser;
                // Past the equality check, a null new user implies a non-null old one, so this
                // fires exactly when someone was logged in. Example: `user1` to `user2` sends
                // LoggedOut(`user1`) and then LoggedIn(`user2`); null to `user2` sends only
                // LoggedIn.
                if (currentUser != null || newCurrentUser == null)
                {
                    this.Resolve<ILogger>().Log(AlertLevels.Debug, "Logged out user `" + currentUser + "`");
                    DrasaVo.Messages.LoggedOutMessage.SendWith(currentUser, null);
                }
                if (newCurrentUser != null)
                {
                    this.Resolve<ILogger>().Log(AlertLevels.Debug, "Logged in user `" + newCurrentUser + "`");
                    DrasaVo.Messages.LoggedInMessage.SendWith(newCurrentUser, null);
                    // The new user's settings arrive later via OnPublishAccountStateMessage, which
                    // sets AccountInfo.
                    RefreshAccountStateAsync(default(CancellationToken?));
                }
            }
        }

        public bool IsLoggedIn
        {
            get
            {
                return CurrentUser != null;
            }
        }

        // Returns a task that completes once the first account state has been received from the service.
        public Task Initialize()
        {
            return _initializationTaskCompletionSource.Task;
        }

        /// <summary>
        /// Returns Success at once if the user is already logged in; that check runs outside the
        /// lock, and a null username with nobody logged in also matches. Returns Duplicate while
        /// another login is running or another user is logged in, so callers must log out first.
        /// </summary>
        public async Task<LoginResult> Login(string username, SecureString password, string apiHostname = "", bool allowConnectToCritical = false)
        {
            if (username == CurrentUser)
            {
                return LoginResult.Success;
            }
            lock (_syncObject)
            {
                string currentUser = CurrentUser;
                if (_loginIsExecuting || currentUser != null)
                {
                    this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Information, "Ignoring login attempt for user `" + username + "` while already attempting to log in or while logged in (current user `" + currentUser + "`)");
                    return LoginResult.Duplicate;
                }
                _loginIsExecuting = true;
            }
            try
            {
                // LoginAsync turns timeouts and send errors into false, so Failed covers
                // communication errors as well as rejected credentials.
                if (!(await LoginAsync(username, password, apiHostname, allowConnectToCritical)))
                {
                    return LoginResult.Failed;
                }
                return LoginResult.Success;
            }
            finally
            {
                // Clearing the flag in finally means an exception from LoginAsync does not leave
                // every later attempt rejected as Duplicate.
                lock (_syncObject)
                {
                    _loginIsExecuting = false;
                }
            }
        }

        /// <summary>
        /// With nobody logged in, this reports success without contacting the service.
        /// </summary>
        public async Task<bool> Logout()
        {
            if (CurrentUser == null)
            {
                return true;
            }
            return await _logoutTask.Execute();
        }

        private async Task<bool> LoginAsync(string username, SecureString password, string apiHostname, bool allowConnectToCritical)
        {
            ILogger logger = this.Resolve<ILogger>();
            logger.Log(AlertLevels.Information, "Attempting to log in `" + username + "`");
            // Login already checked this under the lock, but a login event pushed by the service
            // can set CurrentUser in the meantime. The state is then requested again, and the
            // attempt still goes ahead.
            string existingCurrentUser = CurrentUser;
            if (existingCurrentUser != null)
            {
                logger.Log(AlertLevels.Warning, "Attempting to log in user `" + username + "` while user `" + existingCurrentUser + "` is already logged in");
                RefreshAccountStateAsync(default(CancellationToken?));
            }
            // The source is cancelled in finally once the reply has been handled or the send has
            // failed, so nothing tied to its token outlives this call.
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                try
                {
                    LoginResponseIpcMessage response = null;
                    string confirmedUsername;
                    try
                    {
                        JaltaVan.Channels.ICommunicator communicator = this.Resolve<JaltaVan.Channels.ICommunicator>();
                        logger.Log(AlertLevels.Information, "Attempting to log in with IPC " + (communicator.IsConnected ? "" : "dis") + "connected.");
                        // The request carries the password as a SecureString and waits up to 60
                        // seconds for the matching response.
                        response = await communicator.Send<LoginRequestIpcMessage, LoginResponseIpcMessage>(new LoginRequestIpcMessage(username, password, apiHostname, allowConnectToCritical, System.Security.Cryptography.DataProtectionScope.LocalMachine), cts.Token, TimeSpan.FromSeconds(60), communicator.GetNewTag());
                        logger.Log(AlertLevels.Information, $"Received login response ({response?.Result}) for user `{response?.Username}`");
                    }
                    catch (TimeoutException)
                    {
                        logger.Log(AlertLevels.Error, "Logging in timed out");
                    }
                    catch (Exception ex)
                    {
                        logger.Log(AlertLevels.Error, "AccountService encountered error while attempting to login: " + _exFormatter.FormatDebug(ex));
                    }
                    // With no response, after a timeout or error, the result becomes UnknownError
                    // and the typed name is used. A timeout therefore publishes (username,
                    // UnknownError, null) and returns false.
                    LoginResponseIpcMessage.LoginResult loginResult = response?.Result ?? LoginResponseIpcMessage.LoginResult.UnknownError;
                    // The name reported by the service, when present, is the one that becomes
                    // CurrentUser, and it is later compared against names in pushed events.
                    confirmedUsername = response?.Username ?? username;
                    logger.Log(AlertLevels.Information, $"Publishing login-attempt message to UI subscribers (`{confirmedUsername}`; {loginResult})");
                    // Subscribers get the name as typed, not confirmedUsername, along with the result.
                    DrasaVo.Messages.LoginAttemptedMessage.SendWith(Tuple.Create(username, loginResult, response?.AccountSettings), null);
                    logger.Log(AlertLevels.Information, "Published login-attempt message");
                    if (loginResult == LoginResponseIpcMessage.LoginResult.Success)
                    {
                        logger.Log(AlertLevels.Information, "Successfully logged in user `" + confirmedUsername + "`");
                        // Goes through the setter, which sends LoggedInMessage and requests the
                        // account state.
                        CurrentUser = confirmedUsername;
                    }
                    logger.Log(AlertLevels.Information, $"{"LoginAsync"} returning {loginResult == LoginResponseIpcMessage.LoginResult.Success} for attempt to log in user `{confirmedUsername}`");
                    return loginResult == LoginResponseIpcMessage.LoginResult.Success;
                }
                finally
                {
                    cts.Cancel();
                }
            }
        }

        /// <summary>
        /// Returns the service's LogoutSucceeded flag, or false on a timeout (15 seconds) or any
        /// exception, including a null response. CurrentUser is not changed here; it changes when
        /// the service reports the new state through OnLoginEventMessage or
        /// OnPublishAccountStateMessage.
        /// </summary>
        private async Task<bool> LogoutAsync()
        {
            try
            {
                ICommunicator communicator = this.Resolve<ICommunicator>();
                return (await communicator.Send<LogoutRequestIpcMessage, LogoutResponseIpcMessage>(new LogoutRequestIpcMessage(CurrentUser), CancellationToken.None, TimeSpan.FromSeconds(15), communicator.GetNewTag()).ConfigureAwait(false)).LogoutSucceeded;
            }
            catch (Exception exception)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, "Unexpected error while trying to log out: " + _exFormatter.FormatDebug(exception));
                return false;
            }
        }

        /// <summary>
        /// Only asks the service to publish its account state, waiting up to 5 seconds for the
        /// send. It swallows all exceptions, so callers can fire it without awaiting.
        /// </summary>
        private async Task RefreshAccountStateAsync(CancellationToken? cancellationToken = default(CancellationToken?))
        {
            try
            {
                ICommunicator communicator = this.Resolve<ICommunicator>();
                await communicator.Send(new PublishAccountStateIpcMessage(), cancellationToken ?? CancellationToken.None, TimeSpan.FromSeconds(5.0)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, "Refreshing account state timed out");
            }
            catch (Exception exception)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, "Failed to refresh account state: " + _exFormatter.FormatDebug(exception));
            }
        }

        /// <summary>
        /// Applies login and logout events pushed by the service. Example: a Login event for
        /// `user2` while `user1` is logged in clears `user1` (LoggedOut) and then sets `user2`
        /// (LoggedIn and refresh). A Logout event naming someone other than the current user only
        /// triggers a refresh.
        /// </summary>
        private void OnLoginEventMessage(LoginEventIpcMessage msg)
        {
            // The logger is resolved before the null check, so a missing logger fails even for a
            // null message.
            ILogger logger = this.Resolve<ILogger>();
            if (msg == null)
            {
                return;
            }
            LoginEvent loginEvent = msg.Event;
            string currentUser = CurrentUser;
            logger.Log(AlertLevels.Information, string.Format("Received login-event message ({0}) for user `{1}` while user `{2}` logged in", loginEvent, msg.Username, currentUser));
            if (loginEvent == LoginEvent.Login)
            {
                string username = msg.Username;
                if (username == null || username == currentUser)
                {
                    logger.Log(AlertLevels.Information, "Received login-event message for null or logged-in user (`" + currentUser + "`)");
                    RefreshAccountStateAsync(default(CancellationToken?));
                }
                else
                {
                    if (currentUser != null)
                    {
                        logger.Log(AlertLevels.Warning, "Received login-event message while another user is logged in; logging out user `" + currentUser + "` to log in user `" + username + "`");
                        // Clearing first sends AccountInfo(null) and LoggedOut for the old user
                        // before the new user's LoggedIn.
                        CurrentUser = null;
                    }
                    CurrentUser = username;
                }
            }
            else
            {
                // Any event kind other than Login or Logout is ignored.
                if (loginEvent != LoginEvent.Logout)
                {
                    return;
                }
                string username = msg.Username;
                if (username == null || username == currentUser)
                {
                    logger.Log(AlertLevels.Information, "Logging out user `" + currentUser + "`");
                    CurrentUser = null;
                }
                else
                {
                    logger.Log(AlertLevels.Warning, "Updating account state after possible desync; logout event for user `" + username + "` while user `" + currentUser + "` logged in");
                    RefreshAccountStateAsync(default(CancellationToken?));
                }
            }
        }

        /// <summary>
        /// Treats the message as the service's full current state. AccountInfo is set before
        /// CurrentUser: if the user stays the same, that info remains. If the user switches from
        /// `user1` to `user2`, the setter clears it again to null, logs in `user2` and requests a
        /// fresh state. From no user to `user2`, it is kept and a refresh is still requested.
        /// </summary>
        private void OnPublishAccountStateMessage(PublishAccountStateIpcMessage msg)
        {
            ILogger logger = this.Resolve<ILogger>();
            if (msg == null)
            {
                logger.Log(AlertLevels.Warning, "Received null account-state message");

                return;
            }

            logger.Log(AlertLevels.Information, "Received updated state for user `" + msg.CurrentUser + "`");

            this.AccountInfo = msg.AccountInfo;
            this.CurrentUser = msg.CurrentUser;

            // TrySetResult allows repeated messages without throwing. The task returned by
            // Initialize completes on the first message, even when that message reports no user.
            this._initializationTaskCompletionSource.TrySetResult(null);
        }
    }
}
