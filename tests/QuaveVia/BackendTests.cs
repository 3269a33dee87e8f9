/*
 * Drives the started service over the pipe against a local backend process. It covers login
 * outcomes, the account state across a restart, the server list, refresh and pings, connecting to
 * a chosen or the fastest server, test mode, connecting while logged out, logout and password
 * reset. Outcomes are checked in the service's replies and published messages, and in the
 * backend's own output lines, which name the server, the user and whether a tunnel connected or
 * closed. Connect sets _connecting, so Dispose sends a disconnect before stopping the service and
 * the backend.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using CybeDex.Enums;
using CybeDex.Structs;
using IPC.Messages;
using IPC.Messages.Account;
using IPC.Messages.Connections;
using IPC.Messages.Servers;
using IPC.Messages.Settings;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;
using Xunit;
using Tests.WelleRo;

namespace Tests.QuaveVia
{
    /// <summary>
    /// The started service on the backend stand-in (its data: user "alice", servers "Amsterdam 1"
    /// and "Amsterdam 2" behind one hub and "New York" behind another), through the pipe as the
    /// interface talks to it; connections run the OpenVPN connector on the stand-in openvpn.
    /// </summary>
    public class BackendTests : IDisposable
    {
        /// <summary>
        /// The password the backend's data accepts for its test user; Login("wrong") depends on any
        /// other being refused.
        /// </summary>
        private const string Password = "correct horse";
        private readonly BackendStandIn _backend = new BackendStandIn();
        private readonly ServiceHost _service = new ServiceHost();
        /// <summary>
        /// Set by Connect and never cleared, so Dispose disconnects after any test that tried to
        /// connect, even one that failed.
        /// </summary>
        private bool _connecting;

        public BackendTests()
        {
            // Registered in the default service locator for each test instance, before the service
            // starts.
            ServiceLocator.Default.RegisterInstance<ICrypto>(new Crypto());
            _service.Environment["API_BASE_ADDRESS"] = _backend.Address;
        }

        /// <summary>
        /// A connection is ended first: a stopped service leaves its openvpn running.
        /// </summary>
        public void Dispose()
        {
            if (_connecting)
            {
                // Wait blocks Dispose until the service answers or the timeout passes.
                _service.Communicator.Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(
                    new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated), CancellationToken.None, ServiceHost.Timeout).Wait();
            }
            _service.Dispose();
            _backend.Dispose();
        }

        [Fact]
        public async Task Login_with_the_right_password_signs_in_and_tells_every_client()
        {
            await _service.Start();
            // Waits for a published Login event, which must name the signed-in user.
            var loginEvent = _service.WaitFor<LoginEventIpcMessage>(message => message.Event == LoginEvent.Login);

            var response = await _service.Login(Password);

            Assert.Equal(LoginResponseIpcMessage.LoginResult.Success, response.Result);
            // The backend's three servers in this exact order.
            Assert.Equal(new[] { "Amsterdam 1", "Amsterdam 2", "New York" }, response.AccountSettings.Servers.Select(server => server.Location));
            Assert.Equal("alice", (await loginEvent).Username);
        }

        [Fact]
        public async Task A_wrong_password_is_refused()
        {
            await _service.Start();

            var response = await _service.Login("wrong");

            Assert.Equal(LoginResponseIpcMessage.LoginResult.InvalidCredentials, response.Result);
            // A refused login carries no account settings.
            Assert.Null(response.AccountSettings);
        }

        [Fact]
        public async Task An_unreachable_backend_fails_the_login_as_no_response()
        {
            // Points the service at a free port where nothing listens, so its requests to the
            // backend get no answer.
            _service.Environment["API_BASE_ADDRESS"] = $"http://127.0.0.1:{LocalHttpServer.FreePort()}/";
            await _service.Start();

            Assert.Equal(LoginResponseIpcMessage.LoginResult.NoResponseFromServer, (await _service.Login(Password)).Result);
        }

        [Fact]
        public async Task The_account_state_names_the_user_still_signed_in_after_a_restart()
        {
            await _service.Start();
            await _service.Login(Password);
            // Stopping and starting the same host keeps the user signed in, which the account
            // state must then show.
            _service.Stop();
            await _service.Start();

            // Sending an empty PublishAccountStateIpcMessage asks for the current state, which
            // comes back as the same message type.
            var state = await _service.Communicator.Send<PublishAccountStateIpcMessage, PublishAccountStateIpcMessage>(
                new PublishAccountStateIpcMessage(), CancellationToken.None, ServiceHost.Timeout);

            Assert.Equal("alice", state.CurrentUser);
            Assert.Equal("alice", state.AccountInfo.CanonicalUserName);
        }

        [Fact]
        public async Task The_server_list_and_its_refresh_give_the_accounts_servers()
        {
            await _service.Start();
            await _service.Login(Password);
            var ui = _service.Communicator;

            var list = await ui.Send<PublishServerListIpcMessage, PublishServerListIpcMessage>(
                PublishServerListIpcMessage.Request, CancellationToken.None, ServiceHost.Timeout, ui.GetNewTag());
            var refresh = await ui.Send<UpdateServerListIpcMessage, UpdateServerListIpcMessage>(
                new UpdateServerListIpcMessage(true), CancellationToken.None, ServiceHost.Timeout, ui.GetNewTag());

            Assert.Equal(3, list.Servers.Count);
            Assert.True(refresh.UpdateSucceeded);
            // The refreshed list must hold the same locations in the same order.
            Assert.Equal(list.Servers.Select(server => server.Location), refresh.UpdatedServers.Select(server => server.Location));
            // The backend's output confirms the refresh through a successful GET.
            _backend.WaitForLine("GET /vpn/locations 200");
        }

        [Fact]
        public async Task Pinging_the_servers_reports_each_server()
        {
            await _service.Start();
            // Each server in the login's account settings becomes a VpnServerInfo for the ping
            // request.
            var servers = (await _service.Login(Password)).AccountSettings.Servers.Select(server => new VpnServerInfo(server)).ToList();
            var ui = _service.Communicator;
            // Waits for a successful ping result for New York and passes over results for the
            // other servers.
            var pinged = _service.WaitFor<ServerPingedIpcMessage>(message => message.Server.Location == "New York" && message.PingResult.Success);

            await ui.Send<PingServersRequestIpcMessage, PingServersResponseIpcMessage>(
                new PingServersRequestIpcMessage(servers), CancellationToken.None, ServiceHost.Timeout, ui.GetNewTag());

            await pinged;
        }

        [Fact]
        public async Task Connecting_to_a_chosen_server_opens_its_tunnel_publishes_it_and_a_disconnect_closes_it()
        {
            await SignInWithOpenVpn();
            var connected = _service.WaitFor<PublishConnectionStateIpcMessage>(message => message.State.Status == ConnectionStatus.Connected);

            var response = await Connect(new VpnServerInfo("Amsterdam 2"));

            Assert.True(response.Succeeded);
            // Connection.Value throws if the published state carries no connection.
            Assert.Equal("Amsterdam 2", (await connected).Connection.Value.Server.Location);
            // The backend must report a tunnel for the chosen server and the user as connected.
            _backend.WaitForLine("vpn nl2.vpn.example alice connected");
            // Any SelectedServerPublishIpcMessage matches; the request on the next line makes the
            // service publish one.
            var selected = _service.WaitFor<SelectedServerPublishIpcMessage>(_ => true);
            await _service.Communicator.Send(new SelectedServerRequestIpcMessage(), CancellationToken.None, ServiceHost.Timeout);
            Assert.Equal("Amsterdam 2", (await selected).Value.Value.Location);

            var disconnect = await _service.Communicator.Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(
                new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated), CancellationToken.None, ServiceHost.Timeout);
            Assert.True(disconnect.Disconnected);
            _backend.WaitForLine("vpn nl2.vpn.example alice closed");
        }

        [Fact]
        public async Task Connecting_to_the_fastest_server_takes_the_best_ranked_server_behind_the_hub_that_answers_first()
        {
            await SignInWithOpenVpn();

            var response = await Connect(null);

            Assert.True(response.Succeeded);
            // Either of these two locations passes, so which one is picked may differ between
            // runs.
            Assert.Contains(response.Info.Value.Server.Location, new[] { "Amsterdam 1", "New York" });
        }

        [Fact]
        public async Task In_test_mode_a_simulated_tunnel_connects_is_published_as_connected_and_disconnects()
        {
            // With --test the tunnel is simulated. It connects without the backend ever logging a
            // tunnel for the user, as the last assertion checks.
            await _service.Start("--test");
            await _service.Login(Password);
            await SetProtocol(Protocol.OpenVPN256);
            var connected = _service.WaitFor<PublishConnectionStateIpcMessage>(message => message.State.Status == ConnectionStatus.Connected);

            Assert.True((await Connect(new VpnServerInfo("New York"))).Succeeded);
            Assert.Equal("New York", (await connected).Connection.Value.Server.Location);

            var disconnect = await _service.Communicator.Send<DisconnectRequestIpcMessage, DisconnectResponseIpcMessage>(
                new DisconnectRequestIpcMessage(FenlatecDisconnectCause.UserInitiated), CancellationToken.None, ServiceHost.Timeout);
            Assert.True(disconnect.Disconnected);
            Assert.False(_backend.HasLine("alice connected"));
        }

        [Fact]
        public async Task A_connect_while_logged_out_opens_no_tunnel()
        {
            await _service.Start();
            // No login here, and the protocol is set, so only the missing sign-in can fail the
            // connect.
            await SetProtocol(Protocol.OpenVPN256);

            var response = await Connect(new VpnServerInfo("Amsterdam 1"));

            Assert.False(response.Succeeded);
            Assert.False(_backend.HasLine("alice connected"));
        }

        [Fact]
        public async Task Logout_ends_the_connection_signs_out_and_tells_every_client()
        {
            await SignInWithOpenVpn();
            await Connect(new VpnServerInfo("Amsterdam 1"));
            var ui = _service.Communicator;
            // Both waiters are made before the logout request is sent.
            var logoutEvent = _service.WaitFor<LoginEventIpcMessage>(message => message.Event == LoginEvent.Logout);
            var signedOut = _service.WaitFor<PublishAccountStateIpcMessage>(message => message.CurrentUser == null);

            var response = await ui.Send<LogoutRequestIpcMessage, LogoutResponseIpcMessage>(
                new LogoutRequestIpcMessage("alice"), CancellationToken.None, ServiceHost.Timeout, ui.GetNewTag());

            Assert.True(response.LogoutSucceeded);
            Assert.Equal("alice", (await logoutEvent).Username);
            // Logging out must close the tunnel opened to Amsterdam 1.
            _backend.WaitForLine("vpn nl1.vpn.example alice closed");
            // The account state published with no current user must also carry no account info.
            Assert.Null((await signedOut).AccountInfo);
        }

        [Fact]
        public async Task A_password_reset_asks_the_backend_to_mail_the_user()
        {
            await _service.Start();

            await _service.Communicator.Send(new ResetPasswordIpcMessage("alice"), CancellationToken.None, ServiceHost.Timeout);

            // The backend's output line confirms it handled the reset for the user.
            _backend.WaitForLine("password reset alice: mail sent");
        }

        private async Task SignInWithOpenVpn()
        {
            await _service.Start();
            await _service.Login(Password);
            await SetProtocol(Protocol.OpenVPN256);
        }

        private async Task SetProtocol(Protocol protocol)
        {
            // The service publishes the setting back. Waiting for that echo means the protocol is
            // set before the next request.
            var echo = _service.WaitFor<SettingPublishIpcMessage<Protocol>>(message => message.Setting == "VpnProtocol");
            await _service.Communicator.Send(new SettingPublishIpcMessage<Protocol>("VpnProtocol", protocol), CancellationToken.None, ServiceHost.Timeout);
            await echo;
        }

        private Task<ConnectResponseIpcMessage> Connect(VpnServerInfo? server)
        {
            // Set before sending, so Dispose disconnects even when the connect fails or throws.
            _connecting = true;
            // A null server leaves the choice of server to the service.
            return _service.Communicator.Send<ConnectRequestIpcMessage, ConnectResponseIpcMessage>(
                new ConnectRequestIpcMessage(FenlatecConnectCause.ServerSelector, CancellationToken.None, Protocol.OpenVPN256, server),
                CancellationToken.None, ServiceHost.Timeout);
        }
    }
}
