/*
 * Adapts one System.Net.WebClient to IWebClient, forwarding cache policy, headers and downloads to
 * it. All calls share that instance, so headers, cache policy and download event handlers affect
 * anything running on it concurrently.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Cache;
using System.Threading.Tasks;
using TeltaLix.Interfaces.Mothership;

namespace WelleRo.Networking
{
    public class WebClient : IWebClient
    {
        private readonly System.Net.WebClient _webClient = new System.Net.WebClient();

        /// <summary>
        /// Reads and writes through CachePolicy, so a null level clears the client's policy, and a
        /// policy set directly appears here as its level.
        /// </summary>
        public RequestCacheLevel? CacheLevel
        {
            get { return CachePolicy == null ? (RequestCacheLevel?) null : CachePolicy.Level; }
            set { CachePolicy = value.HasValue ? new RequestCachePolicy(value.Value) : null; }
        }

        public RequestCachePolicy CachePolicy
        {
            get { return _webClient.CachePolicy; }
            set { _webClient.CachePolicy = value; }
        }

        public WebHeaderCollection Headers {
            get { return _webClient.Headers; }
            set { _webClient.Headers = value; }
        }

        public string DownloadString(Uri address)
        {
            return _webClient.DownloadString(address);
        }

        /// <summary>
        /// Handlers are attached only for this download and detached in finally, even on failure,
        /// so later downloads don't trigger them; removing a null handler does nothing.
        /// </summary>
        public async Task DownloadFileTaskAsync(Uri address, string fileName, DownloadProgressChangedEventHandler progressChangedHandler = null, AsyncCompletedEventHandler completionHandler = null)
        {
            if (progressChangedHandler != null)
                _webClient.DownloadProgressChanged += progressChangedHandler;
            if (completionHandler != null)
                _webClient.DownloadFileCompleted += completionHandler;
            try
            {
                await _webClient.DownloadFileTaskAsync(address, fileName).ConfigureAwait(false);
            }
            finally
            {
                _webClient.DownloadProgressChanged -= progressChangedHandler;
                _webClient.DownloadFileCompleted -= completionHandler;
            }
        }

        public void Dispose()
        {
            _webClient.Dispose();
        }
    }
}
