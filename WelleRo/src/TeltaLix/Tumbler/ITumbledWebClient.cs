using System;
using System.ComponentModel;
using System.Net;
using System.Net.Cache;

namespace WelleRo.TeltaLix.Tumbler
{
    /// <summary>
    /// A web client that performs its requests against tumbled urls.
    /// </summary>
    public interface ITumbledWebClient : IDisposable
    {
        /// <summary>
        /// The read/write timeout of a request.
        /// </summary>
        int ReadWriteTimeout { get; set; }

        /// <summary>
        /// The cache policy used for requests.
        /// </summary>
        RequestCachePolicy CachePolicy { get; set; }

        /// <summary>
        /// Indicates whether connections are kept alive.
        /// </summary>
        bool KeepAlive { get; set; }

        /// <summary>
        /// The timeout of a request.
        /// </summary>
        int Timeout { get; set; }

        /// <summary>
        /// The headers sent with each request.
        /// </summary>
        WebHeaderCollection Headers { get; }

        /// <summary>
        /// Downloads the contents of the specified url as a string.
        /// </summary>
        /// <param name="url">The url to download.</param>
        /// <returns>The downloaded contents.</returns>
        string DownloadString(string url);

        /// <summary>
        /// Downloads the contents of the specified Uri as a string.
        /// </summary>
        /// <param name="uri">The Uri to download.</param>
        /// <returns>The downloaded contents.</returns>
        string DownloadString(Uri uri);

        /// <summary>
        /// Downloads the specified Uri to a file.
        /// </summary>
        /// <param name="uri">The Uri to download.</param>
        /// <param name="fileName">The file to write the download to.</param>
        /// <param name="progressChangedHandler">Optional handler notified of download progress.</param>
        /// <param name="completionHandler">Optional handler notified when the download completes.</param>
        /// <returns>Whether the download succeeded.</returns>
        bool DownloadFile(Uri uri, string fileName, DownloadProgressChangedEventHandler progressChangedHandler = null, AsyncCompletedEventHandler completionHandler = null);
    }
}
