/*
 * Runs the Windows ping.exe or tracert.exe tool against a URI's host and returns its console text
 * as one string. Both public methods build a ProcessStartInfo with redirected output and pass it
 * to TryReadOutputToProcessEndAsync. That method starts the process, reads standard output and
 * standard error to the end, and waits for exit through TryWait. It kills the process when the
 * wait fails or is canceled.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelleRo.Utilities.Diagnostics
{
    public class NetworkDiagnostics : INetworkDiagnostics
    {
        /// <summary>
        /// Sizes the output buffer at this many characters per character of the argument string.
        /// </summary>
        private const int StringBuilderMultiplier = 15;
        /// <summary>
        /// Per-reply wait passed as -w when the caller gives no timeout.
        /// </summary>
        private readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(4);

        public async Task<string> PingWithSystemAsync(Uri address, int count = 10,
            TimeSpan? pingTimeout = null, CancellationToken? cancellationToken = null)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }
            if (count <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "Number of ping requests must be positive");
            }

            // With count 10 and no timeout this gives -n 10 -w 4000 followed by the host; the int
            // cast drops fractional milliseconds.
            var processStartInfo = new ProcessStartInfo("ping.exe")
            {
                Arguments = $"-n {count} -w {(int)(pingTimeout ?? _defaultTimeout).TotalMilliseconds} {address.Host}",
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            return await TryReadOutputToProcessEndAsync(processStartInfo, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task<string> TracerouteWithSystemAsync(Uri address,
            TimeSpan? replyTimeout = null,
            CancellationToken? cancellationToken = null)
        {
            if (address == null)
            {
                throw new ArgumentNullException(nameof(address));
            }

            // Only the per-hop wait is set; tracert's other options keep their defaults.
            var processStartInfo = new ProcessStartInfo("tracert.exe")
            {
                Arguments = $"-w {(int)(replyTimeout ?? _defaultTimeout).TotalMilliseconds} {address.Host}",
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            return await TryReadOutputToProcessEndAsync(processStartInfo, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Null lines are dropped; each kept one ends with a newline.
        /// </summary>
        private void Capture(string output, StringBuilder into)
        {
            if (output == null)
            {
                return;
            }

            into?.AppendLine(output);
        }

        /// <summary>
        /// Returns true when the process has exited or the kill call went through, and false for a
        /// null process or when Windows refuses the kill.
        /// </summary>
        private bool TryKill(Process process)
        {
            if (process == null)
            {
                return false;
            }

            if (process.HasExited)
            {
                return true;
            }

            try
            {
                process.Kill();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                // The process has already exited.
                return true;
            }

            return true;
        }

        private async Task<string> TryReadOutputToProcessEndAsync(ProcessStartInfo processStartInfo,
            CancellationToken? cancellationToken)
        {
            if (processStartInfo == null)
            {
                return null;
            }

            // Example: an argument string of 20 characters gives an initial capacity of 300.
            var outputBuilder = new StringBuilder(processStartInfo.Arguments.Length * StringBuilderMultiplier);
            DataReceivedEventHandler dataHandler = (sender, data) => Capture(data?.Data, outputBuilder);

            using (var process = Process.Start(processStartInfo))
            {
                // If no process was started, or it exited before this check, nothing is read and
                // the result is an empty string.
                if (!(process?.HasExited ?? true))
                {
                    process.OutputDataReceived += dataHandler;
                    process.ErrorDataReceived += dataHandler;

                    try
                    {
                        var outputReadTask = process.StandardOutput.ReadToEndAsync();
                        var standardErrorReadTask = process.StandardError.ReadToEndAsync();
                        // When the wait fails or the token fires, the process is killed, which
                        // closes its pipes and lets the two pending reads finish.
                        if (!await TryWait(process, cancellationToken).ConfigureAwait(false))
                        {
                            TryKill(process);
                        }

                        // Standard output and standard error are drained concurrently while the
                        // child runs, so neither pipe can fill up and stall it.
                        var outputReadToEnd = await outputReadTask.ConfigureAwait(false);
                        var standardErrorReadToEnd = await standardErrorReadTask.ConfigureAwait(false);
                        // All of standard output comes before all of standard error in the result,
                        // not interleaved by time.
                        Capture(outputReadToEnd, outputBuilder);
                        Capture(standardErrorReadToEnd, outputBuilder);

                    }
                    finally
                    {
                        process.OutputDataReceived -= dataHandler;
                        process.ErrorDataReceived -= dataHandler;

                        // Killing again here covers exceptions thrown by the reads or the wait.
                        TryKill(process);
                    }
                }
            }

            return outputBuilder.ToString();
        }

        private async Task<bool> TryWait(Process process, CancellationToken? cancellationToken = null)
        {
            if (process == null)
            {
                return false;
            }

            try
            {
                if (cancellationToken != null)
                {
                    // ReSharper disable once PossibleInvalidOperationException
                    var waitTask = Task.Run(process.WaitForExit);
                    // The delay never ends on its own, so it can only win the race by being
                    // canceled; WaitForExit then keeps running on its pool thread while false is
                    // returned.
                    if (await Task.WhenAny(waitTask, Task.Delay(Timeout.Infinite, cancellationToken.Value))
                            .ConfigureAwait(false) != waitTask)
                    {
                        return false;
                    }
                }
                else
                {
                    await Task.Run(process.WaitForExit).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when(ex is System.ComponentModel.Win32Exception ||
                                      ex is TaskCanceledException ||
                                      ex is SystemException)
            {
                // An error occurred in the operating system when reading information about the process. 
                return false;
            }
            // True means WaitForExit returned; any SystemException from it, which includes
            // Win32Exception and TaskCanceledException, gives false.
            return true;
        }
    }
}
