using System;
using System.ComponentModel;
using System.Net;
using System.Net.Cache;
using System.Threading.Tasks;

namespace TeltaLix.Interfaces.Mothership
{
    /// <summary>
    /// A disposable web client for downloads from the product's servers.
    /// </summary>
    public interface IWebClient : IDisposable
    {
        RequestCacheLevel? CacheLevel { get; set; }

        RequestCachePolicy CachePolicy { get; set; }

        WebHeaderCollection Headers { get; set; }

        string DownloadString(Uri address);

        /// <summary>
        /// The handlers, when given, are attached for this download only.
        /// </summary>
        Task DownloadFileTaskAsync(Uri address, string fileName, DownloadProgressChangedEventHandler progressChangedHandler = null, AsyncCompletedEventHandler completionHandler = null);
    }
}
