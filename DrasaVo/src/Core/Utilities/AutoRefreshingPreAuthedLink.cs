using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using WelleRo.Threading;
using WelleRo.Utilities;
using Log;

namespace DrasaVo.Core.Utilities
{
    /// <summary>
    /// A link that can be pre-authed with VPN credentials, and will automatically refresh the session.
    ///
    /// <p><b>NOTE</b>: If both username and password are null, they will not be used.</p>
    /// </summary>
    public class AutoRefreshingPreAuthedLink : IDisposable
    {
        private bool _isDisposed;
        private CancellationTokenSource _cts;
        private SingletonTask _refreshTask;

        public Uri Link { get; private set; }
        public Uri OriginalLink { get; }
        public SecureString Password { get; set; }
        public string Username { get; set; }

        /// <summary>
        /// With a 45 s delay, the loop waits up to 45 s per cycle, or less when TriggerRefresh sets
        /// the event first.
        /// </summary>
        private static readonly TimeSpan _refreshDelay = TimeSpan.FromSeconds(45);
        // ReSharper disable once IdentifierTypo
        private readonly AutoResetEvent _resetEvent = new AutoResetEvent(false);
        private static readonly TimeSpan _refreshTimeout = TimeSpan.FromSeconds(15);

        private readonly object _syncObject = new object();

        public AutoRefreshingPreAuthedLink(Uri originalLink, string username = null, SecureString password = null)
        {
            OriginalLink = originalLink;
            Username = username;
            Password = password;

            _refreshTask = new SingletonTask(RefreshLinkPeriodicallyAsync);
        }

        public void Reset()
        {
            Link = OriginalLink;
        }

        /// <summary>
        /// Starts the refreshing task
        /// </summary>
        public void Start()
        {
            lock (_syncObject)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(nameof(AutoRefreshingPreAuthedLink));
                }
            }
            // Execute joins a refresh loop that is already running instead of starting a second
            // one.
            _refreshTask.Execute();
        }

        /// <summary>
        /// Stops the task from refreshing, unless it is currently refreshing.
        /// </summary>
        public void Stop()
        {
            lock (_syncObject)
            {
                _cts?.Cancel();
            }
        }

        /// <summary>
        /// Triggers the refresh task to refresh the link earlier than it otherwise would.
        /// </summary>
        public void TriggerRefresh()
        {
            lock (_syncObject)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(nameof(AutoRefreshingPreAuthedLink));
                }
                _resetEvent.Set();
            }
        }

        private void ClearCts()
        {
            // The old source is cancelled before it is disposed, so a loop still using its token
            // sees cancellation and does not touch a disposed source.
            using (var cts = _cts)
            {
                cts?.Cancel();
            }

            _cts = null;
        }

        private async Task RefreshLinkPeriodicallyAsync()
        {
            using (var cts = new CancellationTokenSource())
            {
                // Create a new cancellation token source.
                // If there was an existing one, cancel and get rid of it.
                lock (_syncObject)
                {
                    // A new run replaces and cancels any previous loop's token, so only the newest
                    // loop keeps going.
                    ClearCts();
                    _cts = cts;
                }

                while (!cts.IsCancellationRequested)
                {
                    var logger = this.ResolveOrDefault<ILogger>();
                    try
                    {
                        // Create a common cancellation token source that cancels as soon as either "this" or
                        // the reset event fires, and then runs the refresh method
                        using (var commonCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                        {
                            try
                            {
                                logger?.Log(
                                    AlertLevels.TRACE,
                                    $"Waiting up to {_refreshDelay.TotalSeconds:.2}s before refreshing SUT for {OriginalLink}");

                                var delayTask = Task.Delay(_refreshDelay, commonCts.Token);

                                // This will wait until _refreshDelay elapses OR until the class sends the trigger event.
                                var resetTask = _resetEvent.WaitOneAsync(_refreshDelay, commonCts.Token);

                                // WhenAny does not throw when the delay is cancelled. Cancellation
                                // only ends the loop on the next check of cts.
                                await Task.WhenAny(delayTask, resetTask).ConfigureAwait(false);
                            }
                            finally
                            {
                                // Cancelling the linked source ends whichever wait lost the race,
                                // so no stray delay or event wait builds up across cycles.
                                commonCts.Cancel();
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        logger?.Log(
                            AlertLevels.TRACE,
                            $"Stopping periodic SUT refresh for link ({OriginalLink})");

                        // NO-OP
                        break;
                    }
                    catch (TimeoutException)
                    {
                        logger?.Log(AlertLevels.WARN,
                            $"Timeout while trying to refresh SUT for link ({OriginalLink})");
                    }
                    catch (Exception e)
                    {
                        logger?.Log(AlertLevels.ERROR,
                            $"Ignoring unexpected exception while trying to refresh SUT for link ({OriginalLink}): {e}");
                    }
                }

                lock (_syncObject)
                {
                    if (_cts == cts)
                    {
                        _cts = null;
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (_syncObject)
            {
                if (_isDisposed)
                {
                    return;
                }

                if (disposing)
                {
                    // The using block disposes the reset event only after Stop and ClearCts, both
                    // under the lock. A TriggerRefresh that takes the lock afterwards sees
                    // _isDisposed and throws instead of setting a disposed event.
                    using (_resetEvent)
                    {
                        this.Stop();
                        ClearCts();
                    }
                }

                _isDisposed = true;
            }
        }
    }
}
