/*
 * Registers an api tumbler whose domain list starts with a loopback URL on a free port that
 * nothing listens on, followed by a LocalHttpServer that answers with the request path. The first
 * request goes to the dead domain. It throws WebException and raises TumblerTumbled, whose
 * LastSuccessfulResult must be the server's URL. A second request through TryRequestAsyncTask is
 * then answered by the server with the path.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using WelleRo.Networking.Tumbling;
using Xunit;

namespace Tests.WelleRo
{
    public class TumblerManagerTests
    {
        [Fact]
        public async Task A_failed_request_tumbles_to_the_next_domain_that_answers()
        {
            var deadDomain = $"http://127.0.0.1:{LocalHttpServer.FreePort()}/";
            using (var server = new LocalHttpServer((request, body) => request.Url.AbsolutePath))
            {
                var manager = new TumblerManager();
                manager.RegisterTumbler("api", deadDomain + "," + server.Url, "/ping", deadDomain);
                var tumbled = new TaskCompletionSource<ITumbler>();
                manager.TumblerTumbled += tumbler => tumbled.TrySetResult(tumbler);
                var request = new Uri(deadDomain + "downloads/cert.zip");

                await Assert.ThrowsAsync<WebException>(() => manager.TryRequestAsync(request, uri => new WebClient().DownloadStringTaskAsync(uri)));
                Assert.Same(tumbled.Task, await Task.WhenAny(tumbled.Task, Task.Delay(TimeSpan.FromSeconds(20))));
                Assert.Equal(new Uri(server.Url), (await tumbled.Task).LastSuccessfulResult);

                var answer = await manager.TryRequestAsyncTask(request, uri => new WebClient().DownloadStringTaskAsync(uri));
                Assert.Equal("/downloads/cert.zip", answer);
            }
        }
    }
}
