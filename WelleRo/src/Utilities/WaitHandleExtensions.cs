namespace WelleRo.Utilities
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Class containing extension method(s) for the <see cref="WaitHandle"/> type.
    /// </summary>
    public static class WaitHandleExtensions
    {
        /// <summary>
        /// Waits for the handle without blocking a thread. The result is true when the handle was
        /// signalled and false when the timeout ran out.
        /// </summary>
        /// <exception cref="OperationCanceledException">The token was cancelled first.</exception>
        public static Task<bool> WaitOneAsync(this WaitHandle handle, TimeSpan timeout, CancellationToken token = default(CancellationToken))
        {
            if (handle == null)
            {
                throw new ArgumentNullException(nameof(handle));
            }

            token.ThrowIfCancellationRequested();
            var tcs = new TaskCompletionSource<bool>();
            var registration = ThreadPool.RegisterWaitForSingleObject(handle,
                (state, timedOut) => tcs.TrySetResult(!timedOut), null, timeout, executeOnlyOnce: true);
            var cancellation = token.Register(() => tcs.TrySetCanceled());
            tcs.Task.ContinueWith(_ =>
            {
                registration.Unregister(null);
                cancellation.Dispose();
            }, TaskScheduler.Default);
            return tcs.Task;
        }

        /// <summary>
        /// Waits for the handle without a timeout.
        /// </summary>
        public static Task<bool> WaitOneAsync(this WaitHandle handle, CancellationToken token = default(CancellationToken))
        {
            return handle.WaitOneAsync(Timeout.InfiniteTimeSpan, token);
        }
    }
}
