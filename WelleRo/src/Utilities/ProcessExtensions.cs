namespace WelleRo.Utilities
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Class containing extension method(s) for the <see cref="Process"/> and <see cref="ProcessStartInfo"/> types.
    /// </summary>
    public static class ProcessExtensions
    {
        /// <summary>
        /// Starts the process without a console window; its standard output is redirected so the
        /// caller can read it.
        /// </summary>
        public static void HideConsoleWindow(this ProcessStartInfo startInfo)
        {
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = true;
        }

        /// <summary>
        /// Waits until the process exits, the timeout runs out or the token is cancelled, whichever
        /// comes first; callers check <see cref="Process.HasExited"/> afterwards.
        /// </summary>
        public static async Task WaitForExitAsync(this Process process, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var exited = new TaskCompletionSource<bool>();
            process.EnableRaisingEvents = true;
            process.Exited += (sender, args) => exited.TrySetResult(true);
            if (process.HasExited)
            {
                return;
            }

            using (cancellationToken.Register(() => exited.TrySetResult(false)))
            {
                await Task.WhenAny(exited.Task, Task.Delay(timeout)).ConfigureAwait(false);
            }
        }
    }
}
