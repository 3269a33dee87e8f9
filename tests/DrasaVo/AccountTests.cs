/*
 * Drives the interface's account service against a service host whose API_BASE_ADDRESS points at a
 * BackendStandIn. xUnit builds a new instance for each test, so each test gets its own backend,
 * service and interface. Dispose closes the interface before the backend. Each test starts the
 * interface and sets up its message waits before the action that sends the messages, then awaits
 * them.
 */
using System;
using System.Threading.Tasks;
using CybeDex;
using DrasaVo.Core.Services;
using DrasaVo.Enums;
using DrasaVo.Messages;
using DrasaVo.ViewModels.Onboarding;
using IPC.Messages.Account;
using Tests.QuaveVia;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The interface's account service on the started service and the backend stand-in (user
    /// "alice", password "correct horse").
    /// </summary>
    public class AccountTests : IDisposable
    {
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly UiHost _ui;

        public AccountTests()
        {
            var service = new ServiceHost();
            service.Environment["API_BASE_ADDRESS"] = _backend.Address;
            _ui = new UiHost(service);
        }

        public void Dispose()
        {
            _ui.Dispose();
            _backend.Dispose();
        }

        [Fact]
        public async Task Login_signs_in_announces_the_attempt_and_the_account()
        {
            await _ui.Start();
            var account = _ui.Resolve<IAccountService>();
            var attempted = UiHost.Next<LoginAttemptedMessage, Tuple<string, LoginResponseIpcMessage.LoginResult, AccountSettingsBag>>();
            var loggedIn = UiHost.Next<LoggedInMessage, string>();

            // Login answers with the interface's LoginResult, while the announced attempt carries
            // the IPC message's own result enum.
            Assert.Equal(LoginResult.Success, await account.Login("alice", UiHost.Secure("correct horse")));

            Assert.Equal(LoginResponseIpcMessage.LoginResult.Success, (await attempted).Data.Item2);
            Assert.Equal("alice", (await loggedIn).Data);
            Assert.True(account.IsLoggedIn);
        }

        [Fact]
        public async Task Logout_signs_out_and_announces_it()
        {
            await _ui.Start();
            var account = _ui.Resolve<IAccountService>();
            await account.Login("alice", UiHost.Secure("correct horse"));
            var loggedOut = UiHost.Next<LoggedOutMessage, string>();

            Assert.True(await account.Logout());

            Assert.Equal("alice", (await loggedOut).Data);
            Assert.False(account.IsLoggedIn);
        }

        [Fact]
        public async Task After_the_service_restarts_the_interface_reconnects_and_shows_the_account_still_signed_in()
        {
            await _ui.Start();
            var account = _ui.Resolve<IAccountService>();
            // The filter skips account information that is null or for another user. The wait is
            // set up before Login so that a message sent during the login is still caught.
            var signedIn = UiHost.Next<AccountInfoChangedMessage, AccountSettingsBag>(info => info?.CanonicalUserName == "alice");
            await account.Login("alice", UiHost.Secure("correct horse"));
            await signedIn;

            _ui.Service.Stop();
            // This wait is set up after Stop and before Launch, so only the connection to the
            // relaunched service can meet it.
            var reconnected = UiHost.Next<IpcConnectedMessage, object>();
            _ui.Service.Launch();
            await reconnected;
            // This wait is set up only after the reconnect, so the account information seen at
            // sign-in cannot satisfy it.
            var accountInfo = UiHost.Next<AccountInfoChangedMessage, AccountSettingsBag>(info => info?.CanonicalUserName == "alice");

            await accountInfo;
            Assert.Equal("alice", account.CurrentUser);
        }

        [Fact]
        public async Task A_password_reset_asks_the_backend_to_mail_the_user()
        {
            await _ui.Start();

            // The view model's command runs directly with no parameter. The test passes once the
            // backend logs that it mailed alice.
            new ResetPasswordViewModel { AccountName = "alice" }.ResetPasswordCommand.Execute(null);

            _backend.WaitForLine("password reset alice: mail sent");
        }

        [Fact]
        public async Task A_wrong_password_is_refused_and_the_attempt_says_why()
        {
            await _ui.Start();
            var account = _ui.Resolve<IAccountService>();
            var attempted = UiHost.Next<LoginAttemptedMessage, Tuple<string, LoginResponseIpcMessage.LoginResult, AccountSettingsBag>>();

            Assert.Equal(LoginResult.Failure, await account.Login("alice", UiHost.Secure("wrong")));

            // Login gives only Failure, but the attempt message says why: InvalidCredentials.
            Assert.Equal(LoginResponseIpcMessage.LoginResult.InvalidCredentials, (await attempted).Data.Item2);
            Assert.False(account.IsLoggedIn);
        }
    }
}
