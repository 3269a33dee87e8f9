/*
 * Runs a given action repeatedly on a background loop. Each pass waits for an AutoResetEvent,
 * capped at one hour, then runs the action and waits on the back-off timer, then sets the event
 * itself so the next pass starts at once. Start creates the token source and the loop under one
 * lock. Stop cancels the loop and waits for it, and a continuation calls Stop when the loop ends
 * by itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using WelleRo.Utilities;
using Log;

namespace WelleRo.Threading
{
    public class PeriodicMonitor
    {
        bool _isDisposed;
        private readonly object _syncLockObject = new object();
        /// <summary>
        /// Created signaled so the first pass runs the action without waiting for Trigger.
        /// </summary>
        private readonly AutoResetEvent _monitorTrigger = new AutoResetEvent(true);

        public bool IsRunning
        {
            get
            {
                lock (_syncLockObject)
                {
                    // A non-null token source is the running flag; Stop clears it.
                    return (MonitorCts != null);
                }
            }
        }

        public Task MonitorTask { get; private set; }

        public string Name { get; }
        private IBackoffTimer Timer { get; }
        private CancellationTokenSource MonitorCts { get; set; }
        private readonly Action MonitorAction;

        private ILogger Logger { get; }

        public PeriodicMonitor(string name, Action monitorAction, IBackoffTimer timer)
        {
            Name = name;
            MonitorAction = monitorAction ?? throw new ArgumentNullException(nameof(monitorAction), "Monitor action must not be null");
            Timer = timer ?? throw new ArgumentNullException(nameof(timer), "Back-off timer must not be null");
            // The logger may be unregistered and stay null, hence the ?. on every log call.
            Logger = this.GetServiceLocator().ResolveTypeAndReturnNullIfNotRegistered<ILogger>();
        }

        public void Start()
        {
            lock (_syncLockObject)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(nameof(PeriodicMonitor));
                }

                // A second Start while running is a no-op rather than a second loop.
                if (IsRunning)
                {
                    return;
                }

                try
                {
                    MonitorCts = new CancellationTokenSource();
                    // The continuation only calls Stop if this is still the current task, so a
                    // loop that ended late cannot tear down a newer run.
                    // MonitorTask is the loop itself, so Stop can wait for it while holding the lock.
                    MonitorTask = MonitorAsync(MonitorCts.Token, _monitorTrigger);
                    MonitorTask.ContinueWith(finishedTask =>
                    {
                        lock (_syncLockObject)
                        {
                            if (finishedTask.Equals(MonitorTask))
                            {
                                Stop();
                            }
                        }
                    });
                }
                finally
                {
                    // If creating the source or the loop throws, Stop clears whatever was set, so
                    // IsRunning does not stay true for a loop that never began.
                    if (MonitorCts == null || MonitorTask == null)
                    {
                        Stop();
                    }
                }
            }
        }
        public void Stop()
        {
            lock (_syncLockObject)
            {
                if (_isDisposed)
                {
                    return;
                }

                try
                {
                    // Cancelling first makes the loop leave its waits so the Wait below can
                    // return. The Reset drops any pending signal, so after a restart the first
                    // pass waits for Trigger or the one-hour cap.
                    MonitorCts?.Cancel();
                    MonitorCts?.Dispose();
                    _monitorTrigger.Reset();
                    // If the loop faulted, Wait rethrows inside an AggregateException, but the
                    // finally still clears both fields so Start can run again.
                    MonitorTask?.Wait();
                    MonitorTask?.Dispose();
                }
                finally
                {
                    MonitorCts = null;
                    MonitorTask = null;
                }
            }
        }

        public void Trigger()
        {
            lock (_syncLockObject)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(nameof(PeriodicMonitor));
                }

                if (IsRunning)
                {
                    _monitorTrigger.Set();
                }
            }
        }

        private async Task MonitorAsync(CancellationToken token, AutoResetEvent trigger)
        {
            Logger?.Log(AlertLevels.Trace, $"{Name} PeriodicMonitor starting");
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Wait for the next triggered action. Force a trigger after a maximum of 1 hour.
                    await trigger.WaitOneAsync(TimeSpan.FromHours(1), token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();

                    MonitorAction();
                }
                catch (ObjectDisposedException)
                {
                    // Ok, exiting.
                    break;
                }
                catch (OperationCanceledException)
                {
                    Logger?.Log(AlertLevels.Info, $"{Name} PeriodicMonitor canceled");
                    break;
                }
                // An exception from the action other than the two caught above, or a cancellation
                // during this back-off wait, ends the loop with a faulted or canceled task; the
                // continuation in Start then calls Stop.
                await Timer.WaitOneAsync(token).ConfigureAwait(false);
                trigger.Set();
            }
            Logger?.Log(AlertLevels.Trace, "PeriodicMonitor stopping");
        }

        /// <summary>
        /// Releases the event and the token source without cancelling or awaiting the loop;
        /// afterwards Start and Trigger throw ObjectDisposedException and Stop returns at once.
        /// </summary>
        public void Dispose()
        {
            lock (_syncLockObject)
            {
                if (_isDisposed)
                {
                    return;
                }

                Logger?.Log(AlertLevels.Info, $"{Name} PeriodicMonitor disposing");

                _monitorTrigger.Dispose();
                MonitorCts?.Dispose();
                MonitorCts = null;
                MonitorTask = null;
                _isDisposed = true;
            }
        }
    }
}
