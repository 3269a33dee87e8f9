/*
 * Drives a service started by ServiceHost in test mode through its pipe Communicator. xUnit builds
 * a new instance for each fact and disposes it afterwards, so every test gets its own host. One
 * test asks for the connection state and expects Disconnected. The other writes a bool setting and
 * waits for the echo, then restarts the service and reads the setting back, so the value has to
 * outlive the process.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CybeDex.Enums;
using CybeDex.Structs;
using IPC.Messages;
using IPC.Messages.Connections;
using WelleRo.TeltaLix.Enums;
using Xunit;

namespace Tests.QuaveVia
{
    /// <summary>
    /// The started service, through the pipe as the interface talks to it.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private readonly ServiceHost _service = new ServiceHost();

        public void Dispose()
        {
            _service.Dispose();
        }

        [Fact]
        public async Task The_started_service_publishes_its_connection_state_when_asked()
        {
            await _service.Start("--test");

            var state = await _service.Communicator.Send<PublishConnectionStateRequestIpcMessage, PublishConnectionStateIpcMessage>(
                new PublishConnectionStateRequestIpcMessage(), CancellationToken.None, ServiceHost.Timeout);

            Assert.Equal(ConnectionStatus.Disconnected, state.State.Status);
        }

        [Fact]
        public async Task A_setting_set_over_the_pipe_is_kept_across_a_restart_of_the_service()
        {
            await _service.Start("--test");
            // The waiter is registered before the send, so the echo cannot arrive before anything
            // listens for it.
            var echo = _service.WaitFor<SettingPublishIpcMessage<bool>>(message => message.Setting == "ReconnectOnDisconnect");
            await _service.Communicator.Send(new SettingPublishIpcMessage<bool>("ReconnectOnDisconnect", false), CancellationToken.None, ServiceHost.Timeout);
            Assert.False((await echo).Value);

            _service.Stop();
            // The same host object is started again, so the setting can only come back false if
            // the service stored it.
            await _service.Start("--test");
            var setting = _service.WaitFor<SettingPublishIpcMessage<bool>>(message => message.Setting == "ReconnectOnDisconnect");
            await _service.Communicator.Send(new SettingRequestIpcMessage<bool>("ReconnectOnDisconnect"), CancellationToken.None, ServiceHost.Timeout);

            Assert.False((await setting).Value);
        }
    }
}
