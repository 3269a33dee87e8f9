/*
 * Lets async code wait for an event or a direct Signal call, with a timeout and a cancellation
 * token. Every wait shares one TaskCompletionSource, so the first signal completes it for good and
 * each later WaitAsync returns true at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WelleRo.Utilities.Diagnostics;

namespace WelleRo.Threading
{
    public class AsyncEventWaiter
    {
        private TaskCompletionSource<object> TaskCompletionSource { get; }

        // Made on each read, so that the WPF handler type is loaded only by its WPF users.
        public RoutedEventHandler RoutedSignalHandler => SignalOnRoutedEvent;
        public EventHandler SignalHandler { get; }

        public AsyncEventWaiter()
        {
            SignalHandler = SignalOnEvent;

            TaskCompletionSource = new TaskCompletionSource<object>();
        }

        public void Signal()
        {
            // TrySetResult does nothing once the source is done, so repeated signals are harmless.
            TaskCompletionSource.TrySetResult(result: null);
        }

        public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Cancelling the token cancels the shared source itself, so later waits on this
            // instance find a canceled task instead of waiting for a signal.
            using (cancellationToken.Register(() => TaskCompletionSource.TrySetCanceled(), useSynchronizationContext:false))
            {
                try
                {
                    await TaskCompletionSource.Task.WithTimeout(timeout, cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    return false;
                }

                return true;
            }
        }

        private void SignalOnEvent(object _, EventArgs __)
        {
            Signal();
        }

        private void SignalOnRoutedEvent(object _, RoutedEventArgs __)
        {
            Signal();
        }
    }
}
