/*
 * Starts a one-shot timer and a stopwatch together at construction and uses them to bound how long
 * callers wait on other tasks. The timer only sets a locked flag. Remaining works out the time
 * left from the stopwatch. Each Await races the given task against a Task.Delay of Remaining, and
 * a lost race becomes a TimeoutException.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using WelleRo.Utilities.Diagnostics;

namespace WelleRo.Threading
{
    /// <summary>
    /// Utility class that will start a timer with a given timeout
    /// and can then be used to wait for arbitrary tasks and
    /// determine if the timeout expired.
    /// </summary>
    public class Deadline : IDisposable
    {
        private readonly TimeSpan _originalTimeout;
        private readonly object _syncObject = new object();
        private readonly Stopwatch _stopwatch;
        private readonly Timer _timer;
        private bool _isDisposed;
        private bool _timedOut;

        public Deadline(TimeSpan timeout)
        {
            // Keeps the span within a 32-bit millisecond count, which Task.Delay needs when Await
            // passes it Remaining; Timeout.InfiniteTimeSpan (-1 ms) passes this check and gives a
            // deadline that never expires.
            if (timeout.TotalMilliseconds > int.MaxValue)
            {
                throw new ArgumentException(
                    "The total timeout in milliseconds must not exceed the maximum value of a 32-bit integer",
                    nameof(timeout));
            }
            _originalTimeout = timeout;


            _stopwatch = Stopwatch.StartNew();
            // A period of InfiniteTimeSpan makes the callback run once, at the due time, where
            // Complete marks the deadline as passed.
            _timer = new Timer(_ => Complete(), state: null, dueTime: timeout,
                period: Timeout.InfiniteTimeSpan);
        }

        public TimeSpan Remaining
        {
            get
            {
                lock (_syncObject)
                {
                    // Once the timer has fired, the answer is zero even if the stopwatch still
                    // reads a little under the timeout.
                    if (_timedOut)
                    {
                        return TimeSpan.Zero;
                    }

                    // If we have infinite timeout we just return our original timeout
                    if (_originalTimeout == Timeout.InfiniteTimeSpan)
                    {
                        return _originalTimeout;
                    }

                    // Example: a 5 s deadline read after 1.2 s gives 50,000,000 − 12,000,000 =
                    // 38,000,000 ticks, which is 3.8 s.
                    var originalTimeout = _originalTimeout;
                    var elapsedTimeout = _stopwatch.Elapsed;
                    if (elapsedTimeout > originalTimeout)
                    {
                        return TimeSpan.Zero;
                    }

                    var remainingTicks = originalTimeout.Ticks - elapsedTimeout.Ticks;
                    if (remainingTicks <= 0)
                    {
                        return TimeSpan.Zero;
                    }

                    if (remainingTicks >= TimeSpan.MaxValue.Ticks)
                    {
                        return TimeSpan.MaxValue; // Don't need to create a new object
                    }

                    return new TimeSpan(remainingTicks);
                }
            }
        }

        /// <summary>
        /// Completes when the time left runs out; with an infinite deadline the delay never ends on
        /// its own, and only the token ends it, by throwing.
        /// </summary>
        public async Task Await(CancellationToken token)
        {
            await Task.Delay(Remaining, token);
            token.ThrowIfCancellationRequested();
        }

        public async Task Await(Task task, CancellationToken token = default(CancellationToken))
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }
            token.ThrowIfCancellationRequested();

            // The linked source lets the finally cancel only the internal delay, leaving the
            // caller's token untouched; the caller's token still cancels both.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    var deadlineTask = Await(cts.Token);

                    // Wait for the task or for the deadline to expire and cancel the internal
                    // wait task.
                    await Task.WhenAny(task, deadlineTask).ConfigureAwait(continueOnCapturedContext: false);
                    // The task is checked instead of the WhenAny result. If it is unfinished, the
                    // delay won, either because time ran out (TimeoutException) or because the
                    // caller's token fired (OperationCanceledException).
                    if (!task.IsCompleted)
                    {
                        token.ThrowIfCancellationRequested();
                        throw new TimeoutException();
                    }
                    
                    // Awaiting the finished task rethrows its own exception or cancellation.
                    await task.ConfigureAwait(continueOnCapturedContext: false);
                }
                finally
                {
                    // In case the task finished because of an awaited exception
                    // we want to cancel the timeout task.
                    cts.Cancel();
                }
            }
        }

        public async Task<T> Await<T>(Task<T> task)
        {
            return await Await(task, CancellationToken.None);
        }

        /// <summary>
        /// The untyped wait enforces the deadline; the second await only reads the value of a task
        /// that has already finished.
        /// </summary>
        public async Task<T> Await<T>(Task<T> task, CancellationToken token)
        {
            await Await((Task)task, token).ConfigureAwait(continueOnCapturedContext: false);
            return await task.ConfigureAwait(continueOnCapturedContext: false);
        }

        protected void Complete()
        {
            lock (_syncObject)
            {
                _timedOut = true;
            }
        }

        /// <summary>
        /// Only the timer is released. Remaining keeps counting from the stopwatch afterwards, but
        /// the timed-out flag can no longer be set.
        /// </summary>
        public void Dispose()
        {
            lock (_syncObject)
            {
                if (_isDisposed)
                {
                    return;
                }
                _timer.Dispose();
                _isDisposed = true;
            }
        }
    }
}
