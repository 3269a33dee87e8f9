/*
 * Runs the service's pipe server and the interface's pipe client against each other on a pipe name
 * unique to each test instance. Handlers are registered on the server's communicator, and requests
 * go out through the client's communicator. The constructor starts the server and then blocks
 * until the client has started; Dispose disposes the client before the server. The tests cover a
 * request with a typed response, a tagged request answered with the same tag, and a message echoed
 * back. They also cover reconnection after the server stops, where the latest state queued
 * meanwhile is the one the client receives.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CybeDex;
using CybeDex.Enums;
using CybeDex.Structs;
using IPC;
using IPC.Messages;
using IPC.Messages.Connections;
using IPC.Messages.Servers;
using JaltaVan.Channels;
using WelleRo.TeltaLix.Enums;
using Xunit;

namespace Tests.IPC
{
    /// <summary>
    /// The service's server manager and the interface's client manager over a real pipe; each test
    /// uses the communicators of the two managers (both register theirs in the one locator of the
    /// process, the later one winning there).
    /// </summary>
    public class IpcManagerTests : IDisposable
    {
        /// <summary>
        /// Used both as the client manager's timeout and as the send timeout and wait limit
        /// throughout the tests.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private static readonly VpnServerInfo Server = new VpnServerInfo("US", null, "us1.example.net", "New York", "Americas", new[] { Protocol.IKEv2 }, "Standard", HealthStatus.Healthy);

        private readonly IpcServerManager _server;
        private readonly IpcClientManager _client;

        public IpcManagerTests()
        {
            // A fresh GUID per test instance keeps tests from sharing a pipe.
            var pipeName = "ipc-test-" + Guid.NewGuid().ToString("N");
            _server = new IpcServerManager(pipeName);
            _client = new IpcClientManager(Timeout, pipeName);
            _server.Start();
            // Wait blocks because a constructor cannot await; every test begins with the client
            // already started.
            _client.Start().Wait();
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
        }

        [Fact]
        public async Task A_connect_request_reaches_the_server_and_its_response_comes_back()
        {
            var service = _server.Communicator;
            // The handler answers with the request's server and cause and ConnectionId 3, which
            // the test reads back on the client.
            service.Register<ConnectRequestIpcMessage>(msg => service.Send(
                new ConnectResponseIpcMessage(new ConnectionInfo(Protocol.IKEv2, msg.Server.Value, DateTime.UtcNow, msg.Cause), 3),
                CancellationToken.None, Timeout));

            var response = await _client.Communicator.Send<ConnectRequestIpcMessage, ConnectResponseIpcMessage>(
                new ConnectRequestIpcMessage(FenlatecConnectCause.ServerSelector, CancellationToken.None, Protocol.IKEv2, Server),
                CancellationToken.None, Timeout);

            Assert.True(response.Succeeded);
            Assert.Equal(3, response.ConnectionId);
            Assert.Equal("us1.example.net", response.Info.Value.Server.Fqdn);
            Assert.Equal(FenlatecConnectCause.ServerSelector, response.Info.Value.ConnectCause);
        }

        [Fact]
        public async Task A_tagged_ping_request_gets_its_tagged_reply_and_a_setting_round_trips()
        {
            var service = _server.Communicator;
            // The reply is sent with the tag the request arrived with, which is how the client's
            // tagged Send recognises it.
            service.Register<PingServersRequestIpcMessage>((msg, tag) => service.Send(
                new PingServersResponseIpcMessage(new[] { Tuple.Create(msg.Servers[0], new PingEventArgs(null, 42, true)) }),
                CancellationToken.None, Timeout, tag), null);
            // Echoes the setting message back unchanged, so the client gets the same name and
            // value it sent.
            service.Register<SettingPublishIpcMessage<bool>>(msg => service.Send(msg, CancellationToken.None, Timeout));
            var ui = _client.Communicator;

            var pings = await ui.Send<PingServersRequestIpcMessage, PingServersResponseIpcMessage>(
                new PingServersRequestIpcMessage(new[] { Server }), CancellationToken.None, Timeout, ui.GetNewTag());
            var setting = await ui.Send<SettingPublishIpcMessage<bool>, SettingPublishIpcMessage<bool>>(
                new SettingPublishIpcMessage<bool>("KillSwitchEnabled", true), CancellationToken.None, Timeout);

            Assert.Equal("us1.example.net", pings.PingResults[0].Item1.Fqdn);
            Assert.Equal(42, pings.PingResults[0].Item2.RoundTripTime);
            Assert.Equal("KillSwitchEnabled", setting.Setting);
            Assert.True(setting.Value);
        }

        [Fact]
        public async Task The_client_loses_the_connection_when_the_server_stops_and_regains_it_with_the_latest_state_when_it_is_back()
        {
            var lost = new TaskCompletionSource<bool>();
            var connected = new TaskCompletionSource<bool>();
            var state = new TaskCompletionSource<ReinstallRequiredIpcStateMessage>();
            _client.ConnectionLost += () => lost.TrySetResult(true);
            _client.Connected += () => connected.TrySetResult(true);
            _client.Communicator.Register<ReinstallRequiredIpcStateMessage>(msg => state.TrySetResult(msg));
            // Built on the server before it stops; the states sent while the server is down must
            // still reach the client after the restart.
            var stateManager = new IpcStateManager(_server);

            _server.Stop();
            // WhenAny against a delay turns a missing event into a failed Assert.Same instead of a
            // hang.
            Assert.Same(lost.Task, await Task.WhenAny(lost.Task, Task.Delay(Timeout)));
            Assert.False(_client.IsConnected);
            // Two states of one type are sent while disconnected; the first state the client
            // receives after the restart must be the later one, setup.exe.
            await stateManager.SendStateAsync(new ReinstallRequiredIpcStateMessage("old.exe"));
            await stateManager.SendStateAsync(new ReinstallRequiredIpcStateMessage("setup.exe"));

            _server.Start();
            Assert.Same(connected.Task, await Task.WhenAny(connected.Task, Task.Delay(Timeout)));
            Assert.True(_client.IsConnected);
            Assert.Same(state.Task, await Task.WhenAny(state.Task, Task.Delay(Timeout)));
            Assert.Equal("setup.exe", (await state.Task).InstallerPath);
        }
    }
}
