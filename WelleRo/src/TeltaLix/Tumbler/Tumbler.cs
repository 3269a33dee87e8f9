/*
 * Picks a working base URL from an ordered list of candidates and rewrites request URLs onto it.
 * Tumble signals a background task. That task waits for the signal and for tumbling to be
 * unpaused, probes each candidate in list order, and selects the first whose test endpoint answers
 * 200 with text/plain. If none answers, it sleeps through a back-off manager and signals itself to
 * try again. TumbledUrl and BuildTumbledUri expose the current choice, and IsUrlManaged decides
 * whether a URL belongs to the first candidate's host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Catel.Collections;
using WelleRo.Utilities;
using Log;

namespace WelleRo.TeltaLix.Tumbler
{
    public class Tumbler : ITumbler
    {
        /// <summary>
        /// Set by Tumble to request a selection round. Being an AutoResetEvent, it clears itself
        /// when the background wait consumes it, so several Tumble calls made before a round merge
        /// into one.
        /// </summary>
        protected readonly AutoResetEvent TumbleResetEvent = new AutoResetEvent(false);
        protected readonly CancellationTokenSource TumbleCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Signalled means not paused; it starts signalled so the first round is not held back.
        /// </summary>
        protected readonly ManualResetEvent PauseResetEvent = new ManualResetEvent(true);
        private const int MaximumNetworkAvailabilityWaitCycles = 30;

        protected CancellationToken TumbleCancellationToken;

        private readonly List<string> _tumbleList;
        private readonly List<string> _validRootPathList; // these could be sites not rolling with everyone
        /// <summary>
        /// Milliseconds, applied as the HttpWebRequest.Timeout of each probe.
        /// </summary>
        private int _tumbleTimeout = 30000;
        /// <summary>
        /// Index of the previously selected candidate, kept so LastTumbledUrl can report it after a
        /// switch.
        /// </summary>
        private int _lastTumbleIndex;
        private int _tumbledIndex;
        private readonly string _testEndPoint;

        /// <summary>
        /// tumbleList must have at least one entry, because its first element is read for the log
        /// and is the host IsUrlManaged matches. If lastTumbledUrl is in the list, both indices
        /// start at it, so TumbledUrl returns it before the first probe finishes; otherwise both
        /// start at 0. The constructor ends by starting the task and requesting the first round.
        /// </summary>
        public Tumbler(List<string> tumbleList, List<string> validRootPaths = null, string lastTumbledUrl = null, string testEndPoint = "/ping")
        {
            Logger.Log(AlertLevels.Debug, "Initializing tumbler for: {0}, {1} paths, {2}", tumbleList[0], (validRootPaths != null) ? validRootPaths.Count : 0, lastTumbledUrl);
            
            _tumbleList = tumbleList;
            _validRootPathList = validRootPaths;
            _testEndPoint = testEndPoint;

            if (!string.IsNullOrEmpty(lastTumbledUrl) && _tumbleList.Contains(lastTumbledUrl))
            {
                _lastTumbleIndex = _tumbleList.IndexOf(lastTumbledUrl);
                _tumbledIndex = _lastTumbleIndex;
                
                Logger.Log(AlertLevels.Debug, "Tumbler using last tumbled url: {0}", lastTumbledUrl);
            }

            TumblingPaused = false; // ensure tumbling is enabled

            StartTumbleThread();
            Tumble();
        }

        /// <summary>
        /// Cancels the token so the background loop exits the next time it checks.
        /// </summary>
        ~Tumbler()
        {
            Logger.Log(AlertLevels.Debug, "Finalizing Tumbler");
            TumbleCancellationTokenSource.Cancel();
        }

        public string TumbledUrl
        {
            get
            {
                // An index past the end falls back to the first candidate instead of throwing.
                if (_tumbledIndex >= _tumbleList.Count)
                    return _tumbleList[0];
                return _tumbleList[_tumbledIndex];
            }
        }

        public string LastTumbledUrl
        {
            get
            {
                if (_lastTumbleIndex >= _tumbleList.Count)
                    return _tumbleList[0];
                return _tumbleList[_lastTumbleIndex];
            }
        }

        public int TumbleTimeout
        {
            get
            {
                return _tumbleTimeout;
            }
            set
            {
                _tumbleTimeout = value;
            }
        }

        public bool TumblingPaused
        {
            get
            {
                // WaitOne(0) tests the event without blocking and is false while the event is
                // reset, so this reads true when paused.
                return !PauseResetEvent.WaitOne(0);
            }
            set
            {
                if (value)
                    PauseResetEvent.Reset();
                else
                    PauseResetEvent.Set();
            }
        }

        public void Tumble()
        {
            TumbleResetEvent.Set();
        }

        private void StartTumbleThread()
        {
            TumbleCancellationToken = TumbleCancellationTokenSource.Token;
            Logger.Log(AlertLevels.Information, "Starting tumble thread");
            Task.Run(() => TumbleThread(TumbleCancellationToken), TumbleCancellationToken).LogTaskFault(Logger, "TumbleThread");
            
        }

        private void TumbleThread(CancellationToken cancellationToken)
        {
            // Constructed with 1000 and 60*1000; its Sleep is called once after each round in
            // which no candidate passed.
            var waitTimeManager = new BackOffTimeManager(1000, 60*1000);

            // Keep us alive til we've canceled
            while (!cancellationToken.IsCancellationRequested)
            {
                Logger.Log(AlertLevels.Information, "Initiating tumbler selection");
                // Wait til we've been triggered
                while (!TumbleResetEvent.WaitOne(1000))
                {
                    Thread.Yield();
                }

                // Checked after the trigger, so a round requested while paused starts as soon as
                // tumbling resumes; both waits poll once a second.
                while (!PauseResetEvent.WaitOne(1000))
                {
                    Thread.Yield();
                }

                bool found = false;
                // The first passing candidate wins, so earlier entries are preferred even when the
                // current choice is still reachable. Example with three candidates: the first
                // times out and the second answers 200 text/plain, so index 1 is selected and the
                // old index moves to _lastTumbleIndex.
                foreach (var path in _tumbleList)
                {
                    var testUri = new Uri(string.Format("{0}{1}", path, _testEndPoint));
                    
                    var webRequest = (HttpWebRequest) WebRequest.Create(testUri);
                    // Bypassing the cache and turning off keep-alive make each probe a fresh
                    // request to the server.
                    webRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                    webRequest.KeepAlive = false;
                    webRequest.Timeout = _tumbleTimeout;

                    Logger.Log(AlertLevels.Information, "Tumbler testing {0}", path);

                    try
                    {
                        // GetResponse throws WebException on error status codes and on timeouts,
                        // so the OK check below only separates out other success codes.
                        using (var webResponse = (HttpWebResponse) webRequest.GetResponse())
                        {
                            if (webResponse.StatusCode == HttpStatusCode.OK)
                            {
                                if (webResponse.ContentType == "text/plain")
                                {
                                    var index = _tumbleList.IndexOf(path);
                                    if (_tumbledIndex != index)
                                    {
                                        _lastTumbleIndex = _tumbledIndex;
                                        _tumbledIndex = index;
                                        Logger.Log(AlertLevels.Information, "Tumbler selected: {0}", path);
                                    }
                                    else
                                    {
                                        Logger.Log(AlertLevels.Information, "Tumbler reused: {0}", path);
                                    }
                                    found = true;
                                    // Discards any Tumble request that arrived during this round,
                                    // since the selection has just been made.
                                    TumbleResetEvent.Reset();
                                    break;
                                }
                                Logger.Log(AlertLevels.Warning, "Tumbler endpoint ({0}) responsed with: {1}, expected text/plain", _testEndPoint, webResponse.ContentType);
                            }
                        }
                    }
                    catch (WebException e)
                    {
                        Logger.Log(AlertLevels.Error, "Tumble test {0} failed with error: {1}", path, e.Message);
                        // Waits a second after a failed candidate before trying the next one.
                        System.Threading.Thread.Sleep(1000);
                    }
                }

                // Skipped after cancellation, so shutdown is not delayed by a back-off sleep.
                if (found == false && cancellationToken.IsCancellationRequested == false)
                {
                    Logger.Log(AlertLevels.Warning, "Tumbler waiting for network to come up...");
                    waitTimeManager.Sleep();
                    // Signals itself so the next round starts without an outside Tumble call.
                    TumbleResetEvent.Set();
                }
            }

            Logger.Log(AlertLevels.Information, "Tumbler thread terminating");
        }

        Uri ITumbler.BuildTumbledUri(string url)
        {
            return BuildTumbledUri(new Uri(url));
        }

        /// <summary>
        /// Keeps only the path and query of uri and resolves them against the selected base, so
        /// scheme, host and port come from TumbledUrl. Because PathAndQuery starts with a slash, it
        /// replaces any path on the base URL.
        /// </summary>
        public Uri BuildTumbledUri(Uri uri)
        {
            return new Uri(new Uri(TumbledUrl), uri.PathAndQuery);
        }

        public bool IsUrlManaged(string url)
        {
            return IsUrlManaged(new Uri(url));
        }

        /// <summary>
        /// Compares scheme plus host, without the port, to the first candidate only, by exact
        /// string equality; any scheme other than https is written as http. With a root path list,
        /// the path must start with one of its entries, and an empty list gives false. With no
        /// list, any path on that host matches. Example: a path of /api/v1 with roots {"/api"}
        /// matches.
        /// </summary>
        public bool IsUrlManaged(Uri uri)
        {
            var currentHostRoot = uri.Scheme == Uri.UriSchemeHttps ? "https://" : "http://";
            var currentHost = uri.Host;
            var currentHostUrl = string.Format("{0}{1}", currentHostRoot, currentHost);
            var currentUrlPath = uri.AbsolutePath;

            if (_tumbleList[0].Equals(currentHostUrl))
            {
                if (_validRootPathList != null)
                {
                    var pathFound = false;
                    foreach (var path in _validRootPathList)
                    {
                        pathFound = currentUrlPath.StartsWith(path);
                        if (pathFound)
                            break;
                    }

                    return pathFound;
                }
                return true;
            }

            return false;
        }

        private static readonly FileLogger Logger = FileLogger.Instance;
        /// <summary>
        /// Resolved once through Catel's service locator when the type is first initialized.
        /// </summary>
        private static readonly IAnalytics Analytics = Catel.IoC.ServiceLocator.Default.ResolveType<IAnalytics>();
    }
}
