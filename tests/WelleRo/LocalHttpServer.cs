/*
 * Binds an HttpListener to a loopback URL on a port chosen by FreePort, then serves requests on a
 * background loop while the listener is listening. For each request the body is read as UTF-8 and
 * handed to the handler with the request. The handler's string is written back as UTF-8 and the
 * response is closed. Url is set before the loop starts, so callers can use it as soon as the
 * constructor returns.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests.WelleRo
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 at a free port that answers each request with the handler's text.
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LocalHttpServer(Func<HttpListenerRequest, string, string> handler)
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    var answer = Encoding.UTF8.GetBytes(handler(context.Request, body));
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public static int FreePort()
        {
            // Port 0 asks the operating system for a free port, which is read from the bound
            // endpoint before the socket is released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
