/*
 * Exercises the named-pipe communicators end to end. A helper opens a server end and a client end
 * on a new pipe name. One test sends a one-way message and a tagged request and reply across them.
 * The other wraps the client in a RebindingCommunicator and checks that it reports a lost
 * connection after the server end is disposed. In both tests, handlers are registered before Start
 * is called on either end.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JaltaVan.Channels;
using JaltaVan.Channels.Pipes;
using JaltaVan.Messaging;
using JaltaVan.Messaging.Messages;
using JaltaVan.Messaging.Messages.Examples;
using Xunit;

namespace Tests.JaltaVan
{
    public class PipeCommunicationTests
    {
        /// <summary>
        /// Bounds every connect, send and wait in these tests, so a hung pipe fails the test after
        /// ten seconds.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private static async Task<(ICommunicator server, ICommunicator client)> ConnectAsync()
        {
            // The GUID suffix gives each call its own pipe, so tests running side by side never
            // reach each other's ends.
            var pipeName = "jaltavan-test-" + Guid.NewGuid().ToString("N");
            // The server connect is started but not awaited until the client has connected, so
            // both sides wait on each other within the same timeout.
            var serverTask = new NamedPipeFactory(pipeName).ConnectToClient(Timeout, CancellationToken.None);
            var client = await new NamedPipeFactory(pipeName).ConnectToServer(Timeout, CancellationToken.None);
            return (await serverTask, client);
        }

        [Fact]
        public async Task Server_and_client_exchange_a_message_and_a_tagged_request()
        {
            var (server, client) = await ConnectAsync();
            using (server)
            using (client)
            {
                // Completed by the Ping handler when the message arrives; TrySetResult does not
                // throw on a repeated delivery.
                var received = new TaskCompletionSource<Ping>();
                server.Register<Ping>(ping => received.TrySetResult(ping));
                // The tagged handler replies with the incoming tag, so the client's pending Send
                // with that tag receives it. For example, a request ("ui", 1.2.3) comes back as
                // ("re: ui", 1.2.3).
                server.Register<AppInfoMessage>((request, tag) =>
                    server.Send(new AppInfoMessage(request.Version, "re: " + request.Name), CancellationToken.None, Timeout, tag), null);
                server.Start();
                client.Start();

                await client.Send(new Ping(), CancellationToken.None, Timeout);
                // WhenAny returns whichever task finished first, and Assert.Same fails if that was
                // the delay, that is, if no Ping arrived in time.
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(Timeout)));

                var response = await client.Send<AppInfoMessage, AppInfoMessage>(
                    new AppInfoMessage(new Version(1, 2, 3), "ui"), CancellationToken.None, Timeout, client.GetNewTag());
                Assert.Equal("re: ui", response.Name);
                Assert.Equal(new Version(1, 2, 3), response.Version);
            }
        }

        [Fact]
        public async Task RebindingCommunicator_loses_its_connection_when_the_server_goes_away()
        {
            var (server, client) = await ConnectAsync();
            // The rebinding wrapper starts out holding the live client, so IsConnected is true
            // until the handler below clears it.
            var rebinding = new RebindingCommunicator(new TagFactory()) { WrappedCommunicator = client };
            var lost = new TaskCompletionSource<bool>();
            rebinding.ConnectionLost += () => lost.TrySetResult(true);
            // As a client manager does: an IO error on the channel unbinds it.
            rebinding.IpcIoError += error => rebinding.WrappedCommunicator = null;
            Assert.True(rebinding.IsConnected);

            // Disposing the server end breaks the pipe under the client.
            server.Dispose();
            var deadline = DateTime.Now + Timeout;
            // Each failing send gives the channel a chance to hit the IO error that unbinds it.
            // The loop polls every 100 ms until ConnectionLost fires or the deadline passes.
            while (!lost.Task.IsCompleted && DateTime.Now < deadline)
            {
                await Assert.ThrowsAnyAsync<Exception>(() => rebinding.Send(new Ping(), CancellationToken.None, Timeout));
                await Task.Delay(100);
            }

            Assert.True(lost.Task.IsCompleted);
            Assert.False(rebinding.IsConnected);
            // Once unbound, a send fails with the not-connected exception rather than a pipe
            // error.
            await Assert.ThrowsAsync<global::Log.CommunicatorInstanceIsNotConnectedException>(() => rebinding.Send(new Ping(), CancellationToken.None, Timeout));
        }
    }
}
