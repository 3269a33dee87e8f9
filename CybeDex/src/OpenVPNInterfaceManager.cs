using WelleRo.TeltaLix;
using WelleRo.Networking;
using WelleRo.Threading;
using WelleRo.Utilities;
using CybeDex.Interfaces;
using Log;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace CybeDex
{
    /// <summary>
    /// This class has all the methods needed to interface the OpenVPN Tap
    /// interface on a Windows machine
    /// </summary>
    public class OpenVPNInterfaceManager : IOpenVPNInterfaceManager
    {
        #region Public

        /// <summary>
        /// Create an OpenVPNInterfaceManager using OpenVPN's TAP interface
        /// </summary>
        /// <param name="descPrefix">The network interface's current driver description</param>
        /// <param name="hardwareId">The hardware ID, e.g. "tap_${vendor}". Must be unique among all TAP devices</param>
        /// <param name="infPath">A .inf file for the TAP hardware (see https://github.com/OpenVPN/tap-windows6/blob/master/src/openvpn_tap.inf)</param>
        public OpenVPNInterfaceManager(string descPrefix, string hardwareId, string infPath)
        {
            TapDescriptionPrefix = descPrefix;
            TapHardwareId = hardwareId;
            // The .inf path is resolved against the directory of the application executable, so
            // infPath is normally relative. For example, an executable in C:\App with infPath
            // "tap\x.inf" gives C:\App\tap\x.inf. Information is resolved here, so IInformation
            // must already be resolvable when the constructor runs.
            TapInfPath = Path.Combine(Path.GetDirectoryName(Information.ApplicationPath), infPath);
        }

        #endregion

        #region private

        /// <summary>
        /// Each access calls Resolve again rather than caching the service in a field, so every use
        /// gets whatever the resolver supplies at that moment.
        /// </summary>
        private IInformation Information => this.Resolve<IInformation>();

        private ILogger Logger => this.Resolve<ILogger>();

        private IRegistryUtilities RegistryUtilities => this.Resolve<IRegistryUtilities>();

        /// <summary>
        /// The prefix is used in two ways: as a case-insensitive prefix of interface descriptions,
        /// and in CheckForTapInterface as a case-sensitive substring of devcon's output.
        /// </summary>
        private string TapDescriptionPrefix { get; }
        /// <summary>
        /// The hardware ID is appended unquoted to devcon and sc.exe command lines and is also used
        /// as the service name and registry folder name, so it must be a single token without
        /// spaces.
        /// </summary>
        private string TapHardwareId { get; }
        private string TapInfPath { get; }

        /// <summary>
        /// Every devcon call resolves this path from the application directory at the moment it
        /// runs.
        /// </summary>
        private string DevconPath => Path.Combine(Path.GetDirectoryName(Information.ApplicationPath), "OpenVPN", "util", "devcon.exe");

        /// <summary>
        /// Returns false in only one case: devcon exited with code 0 within 30 s, produced output,
        /// and that output lacks the prefix. A timeout, a nonzero exit, empty output or any
        /// exception other than cancellation all return true. Callers therefore treat an uncertain
        /// result as "installed" and skip installation. Cancellation is excluded from the catch and
        /// reaches the caller.
        /// </summary>
        public async Task<bool> CheckForTapInterface(CancellationToken cancelToken)
        {
            // A matching interface in the operating system's list settles the question without
            // starting devcon. devcon is only run when no such interface is listed or the list is
            // null.
            if (GetAllTapNetworkInterfaces()?.Any() == true)
            {
                Logger.Log(AlertLevels.Info, "IsTapInstalled: Enabled TAP adapter found");
                return true;
            }

            Process process = null;
            StringBuilder output = new StringBuilder();
            //This AsyncEventWaiter is used to ensure we wait for output data to be processed asynchronously correctly
            AsyncEventWaiter waiter = new AsyncEventWaiter();

            try
            {
                Logger.Log(AlertLevels.Info, "IsTapInstalled: devcon find " + TapHardwareId);

                var startInfo = new ProcessStartInfo(DevconPath, "find  " + TapHardwareId);
                startInfo.HideConsoleWindow();
                process = new Process
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true,
                };
                // Blank lines are dropped, and kept lines are appended without separators. The
                // Contains check below therefore searches one concatenated string.
                process.OutputDataReceived += (a, args) =>
                {
                    if (!string.IsNullOrWhiteSpace(args.Data))
                    {
                        _ = output.Append(args.Data);
                    }
                };
                // Each output line, and the null end-of-stream event, sets the waiter after the
                // line is kept, so the wait below can finish once the asynchronous output events
                // have started arriving after exit, and never before a line that woke it is read.
                process.OutputDataReceived += (_, __) => waiter.Signal();
                process.Start();
                process.BeginOutputReadLine();

                // Returns when the process exits or 30 s pass. HasExited below tells the two
                // apart, and the process is not killed on timeout.
                await process.WaitForExitAsync(TimeSpan.FromSeconds(30), cancelToken).ConfigureAwait(false);

                if (!process.HasExited)
                {
                    Logger.Log(AlertLevels.Error,
                        "IsTapInstalled: Error detecting the Tap interface, the devcon process did not exit in a timely manner");
                    return true;
                }

                // A nonzero exit from devcon find is logged but still counts as installed, which
                // matches the rule that only a clean negative result returns false.
                if (process.ExitCode != 0)
                {
                    //It's not a fatal condition that devcon find couldn't find the device, but we still log it here. 
                    Logger.Log(AlertLevels.Error,
                        $"IsTapInstalled: Error detecting the Tap interface, the process exited with code {process.ExitCode}");
                    return true;
                }

                //Wait (asynchronously) until the process has finished processing output data
                await waiter.WaitAsync(TimeSpan.FromSeconds(2), cancelToken).ConfigureAwait(false);

                // The output is read only after the waiter has fired or its 2 s wait has ended, so
                // lines delivered asynchronously after exit have had a chance to arrive.
                string outputResult = output.ToString();

                if (string.IsNullOrEmpty(outputResult))
                {
                    Logger.Log(AlertLevels.Error, $"IsTapInstalled: Failed to catch the output from devcon");
                    return true;
                }

                // string.Contains is ordinal and case-sensitive, unlike the case-insensitive
                // prefix match in GetAllTapNetworkInterfaces. A difference in case in devcon's
                // output leads to false here.
                if (outputResult.Contains(TapDescriptionPrefix))
                {
                    Logger.Log(AlertLevels.Info, "IsTapInstalled: The Tap device has been successfully detected");
                    return true;
                }

                Logger.Log(AlertLevels.Info, "IsTapInstalled: The Tap device is not installed");
                return false;
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Logger.Log(AlertLevels.Info, $"IsTapInstalled: error while detecting: {e.Message}");
            }
            finally
            {
                // Runs on every path, including the early returns and exceptions, so the process
                // handle is released whatever the outcome.
                process?.Dispose();
            }

            // if an exception is thrown we should assume tap is installed.
            return true;
        }

        /// <summary>
        /// Runs three steps in a fixed order: devcon remove, sc stop, then sc delete. Each step
        /// gets a 10 s wait that cannot be cancelled, and each logs its own outcome without
        /// stopping the later steps. Only an exception aborts the remaining steps, and it is logged
        /// at Info and not rethrown, so the caller never sees a failure.
        /// </summary>
        public async Task DeleteTap()
        {
            try
            {
                Logger.Log(AlertLevels.Error, "Attempting to delete  ALL " + TapDescriptionPrefix + " virtual adapters");

                // Targets devices by hardware ID rather than by instance; the preceding log line
                // states that all such adapters are meant to go.
                var startInfo = new ProcessStartInfo(DevconPath, "remove " + TapHardwareId);
                startInfo.HideConsoleWindow();
                var proc = Process.Start(startInfo);

                if (proc != null)
                {
                    await proc.WaitForExitAsync(TimeSpan.FromSeconds(10), CancellationToken.None).ConfigureAwait(false);

                    if (!proc.HasExited)
                    {
                        Logger.Log(AlertLevels.Error, "DeleteTap: Error deleting the Tap interface; the process did not exit in a timely manner.");
                    }
                    else if (proc.ExitCode != 0)
                    {
                        Logger.Log(AlertLevels.Error, $"DeleteTap: Error deleting the Tap interface; the process exited with code {proc.ExitCode}. " +
                            $"Details of the error will be in %windir%\\\\inf\\\\setupapi.dev.log.");
                    }
                    else
                    {
                        Logger.Log(AlertLevels.Info, "DeleteTap: Tap interface deleted.");
                    }
                }
                else
                {
                    Logger.Log(AlertLevels.Fatal, $"DeleteTap: Error deleting the Tap interface; the process could not be created.");
                }

                // The service is stopped before it is deleted. The delete branch handles the
                // "marked for deletion" result, which is the outcome for a service that is still
                // present when delete is requested.
                Logger.Log(AlertLevels.Error, "DeleteTap: Stopping the " + TapHardwareId + " service");

                var stopCommandStartInfo = new ProcessStartInfo("sc.exe", "stop " + TapHardwareId);
                stopCommandStartInfo.HideConsoleWindow();
                var scStopProc = Process.Start(stopCommandStartInfo);

                if (scStopProc != null)
                {
                    await scStopProc.WaitForExitAsync(TimeSpan.FromSeconds(10), CancellationToken.None).ConfigureAwait(false);

                    if (!scStopProc.HasExited)
                    {
                        Logger.Log(AlertLevels.Error, "DeleteTap: Error stopping " + TapHardwareId + " service; the process did not exit in a timely manner.");
                    }
                    else if (scStopProc.ExitCode == 1062)
                    {
                        Logger.Log(AlertLevels.Info, $"DeleteTap: The service is not running. Error code - {scStopProc.ExitCode}");
                    }
                    else if (scStopProc.ExitCode == 5)
                    {
                        Logger.Log(AlertLevels.Error, $"DeleteTap: You are not authorized to perform this action. Error code - {scStopProc.ExitCode}");
                    }
                    else if (scStopProc.ExitCode == 1722 || scStopProc.ExitCode == 1060)
                    {
                        Logger.Log(AlertLevels.Info, $"DeleteTap: The service is unavailable or does not exist. Error code - {scStopProc.ExitCode}");
                    }
                    else if (scStopProc.ExitCode == 1052)
                    {
                        Logger.Log(AlertLevels.Info, $"DeleteTap: The requested control is not valid for this service. Error code - {scStopProc.ExitCode}");
                    }
                    else if (scStopProc.ExitCode != 0)
                    {
                        Logger.Log(AlertLevels.Error, $"DeleteTap: Error stopping the {TapHardwareId} service; the process exited with code {scStopProc.ExitCode}. " +
                            "Details of the error will be in %windir%\\inf\\setupapi.dev.log.");
                    }
                    else
                    {
                        Logger.Log(AlertLevels.Info, "DeleteTap: " + TapHardwareId + " service stopped.");
                    }
                }
                else
                {
                    Logger.Log(AlertLevels.Fatal, "DeleteTap: Error deleting the " + TapHardwareId + " service; the process could not be created.");
                }

                Logger.Log(AlertLevels.Error, "DeleteTap: Deleting the " + TapHardwareId + " service");

                var deleteCommandStartInfo = new ProcessStartInfo("sc.exe", "delete " + TapHardwareId);
                deleteCommandStartInfo.HideConsoleWindow();
                var scDeleteProc = Process.Start(deleteCommandStartInfo);

                if (scDeleteProc != null)
                {
                    await scDeleteProc.WaitForExitAsync(TimeSpan.FromSeconds(10), CancellationToken.None).ConfigureAwait(false);

                    if (!scDeleteProc.HasExited)
                    {
                        Logger.Log(AlertLevels.Error, "DeleteTap: Error deleting " + TapHardwareId + " service; the process did not exit in a timely manner.");
                    }
                    else if (scDeleteProc.ExitCode == 5)
                    {
                        Logger.Log(AlertLevels.Error, "DeleteTap: You are not authorized to perform this action.");
                    }
                    else if (scDeleteProc.ExitCode == 1722 || scDeleteProc.ExitCode == 1060)
                    {
                        Logger.Log(AlertLevels.Info, "DeleteTap: The service is unavailable or does not exist.");
                    }
                    else if (scDeleteProc.ExitCode == 1072)
                    {
                        Logger.Log(AlertLevels.Info, $"DeleteTap: The specified service has been marked for deletion. Error code - {scDeleteProc.ExitCode}");
                        // For the "marked for deletion" result, the code also removes a
                        // local-machine registry folder named after the hardware ID. Its boolean
                        // result only changes the wording of the next log line.
                        var successfullyDeleted = RegistryUtilities.DeleteLocalMachineRegFolder(TapHardwareId);
                        Logger.Log(AlertLevels.Info, "DeleteTap: " + TapHardwareId + " service " + (successfullyDeleted ? "" : "not") + " deleted.");
                    }
                    else if (scDeleteProc.ExitCode != 0)
                    {
                        Logger.Log(AlertLevels.Error, $"DeleteTap: Error deleting the {TapHardwareId} service; the process exited with code {scDeleteProc.ExitCode}. " +
                            "Details of the error will be in %windir%\\inf\\setupapi.dev.log.");
                    }
                    else
                    {
                        Logger.Log(AlertLevels.Info, "DeleteTap: " + TapHardwareId + " service deleted.");
                    }
                }
                else
                {
                    Logger.Log(AlertLevels.Fatal, "DeleteTap: Error deleting the " + TapHardwareId + " service; the process could not be created.");
                }
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Info, $"DeleteTap: error while deleting: {e.Message}");
            }
        }

        public async Task InstallTapIfNotPresent(CancellationToken cancelToken, bool canLaunchUI = false)
        {
            // This call sits outside the try, so cancellation during the check reaches the caller.
            // Everything after it is caught and logged, including timeouts and cancellation from
            // the proxied request.
            if (await CheckForTapInterface(cancelToken).ConfigureAwait(false))
            {
                Logger.Log(AlertLevels.Info, "InstallTap: Tap Device already exists");
                return;
            }

            try
            {
                Logger.Log(AlertLevels.Error, "InstallTap: Tap Device needs installed");

                //Before running install, it is recommended to attempt to delete the TAP device.
                //Because issues can occur if the installation fails but successfully creates the device, we want to make sure a TAP device doesn't exist first...
                //...and if the installation fails anyway, this probably doesn't hurt.
                Logger.Log(AlertLevels.Info, "InstallTap: Running DeleteTap to clear any previous failed attempts");

                // DeleteTap never throws and waits up to about 30 s across its three steps before
                // the install starts.
                await DeleteTap().ConfigureAwait(false);

                // When true, devcon runs from this process and its boolean result is discarded.
                // When false, the request goes to the resolved IVelneLorManager together with the
                // prefix, the hardware ID and the resolved .inf path.
                if (canLaunchUI)
                {
                    //Perform the install from this process (e.g. the elevated UI process)
                    _ = await this.RunDevconInstallForTap(cancelToken).ConfigureAwait(false);
                }
                else
                {
                    //Proxy TAP install to the UI process
                    Logger.Log(AlertLevels.Info, "Proxying TAP install to the UI process");

                    // WithTimeout bounds the request to one minute and observes cancelToken. The
                    // install result is not returned here, so success can only be confirmed from
                    // the other side's log.
                    await this.Resolve<IVelneLorManager>()
                        .RequestTapInstall(TapDescriptionPrefix, TapHardwareId, TapInfPath)
                        .WithTimeout(TimeSpan.FromMinutes(1), cancelToken).ConfigureAwait(false);

                    Logger.Log(AlertLevels.Info, "Tap installation complete; see UI log for results");
                }
            }
            catch (Exception e)
            {
                Logger.Log(AlertLevels.Info, "Error while attempting to install tap adapter: " + e.Message);
            }
        }

        /// <summary>
        /// Calls devcon install on whatever the current tap device is.
        /// Note - THIS SHOULD ONLY BE CALLED FROM AN ELEVATED PROCESS!!!
        /// </summary>
        public async Task<bool> RunDevconInstallForTap(CancellationToken cancelToken, TimeSpan? duration = null)
        {
            // Cancellation is checked once, before devcon starts. Nothing in this method catches
            // exceptions, so a failure to start the process propagates to the caller.
            // InstallTapIfNotPresent catches it there.
            cancelToken.ThrowIfCancellationRequested();

            //Default wait time
            var waitDuration = duration ?? TimeSpan.FromSeconds(10);

            // The .inf path is quoted because the application directory may contain spaces. The
            // resulting command line has the form install "C:\App\tap\x.inf" followed by the
            // hardware ID.
            var startInfo = new ProcessStartInfo(DevconPath, "install " + "\"" + TapInfPath + "\" " + TapHardwareId)
            {
                Verb = "runas" // Devcon.exe needs elevation
            };

            Logger.Log(AlertLevels.Info, "InstallTap: Starting devcon process");

            var process = Process.Start(startInfo);
            if (process == null)
            {
                Logger.Log(AlertLevels.Fatal, "Error installing the tap interface: the process could not be created");
                return false;
            }

            await process.WaitForExitAsync(waitDuration, cancelToken).ConfigureAwait(false);

            // True only for exit code 0 within the wait. A run still going after the wait counts
            // as a failure and is not stopped.
            if (process.HasExited && process.ExitCode == 0)
            {
                Logger.Log(AlertLevels.Info, "Tap interface installed");
                return true;
            }

            if (!process.HasExited)
            {
                Logger.Log(AlertLevels.Error, "Error installing the tap interface: the process did not exit in a timely manner");

            }
            else
            {
                Logger.Log(AlertLevels.Error, $"Error installing the tap interface: the process exited with code {process.ExitCode}. " +
                $"Details of the error will be in %windir%\\inf\\setupapi.dev.log");
            }

            return false;
        }

        /// <summary>
        /// Runs devcon enable with a 10 s cancellable wait. Every outcome is logged, and only
        /// cancellation escapes, through the inner filter. The outer finally then sets the metric
        /// on matching adapters on every path through the try, including early returns and
        /// cancellation. The check at the start comes before the try, so a token that is already
        /// cancelled skips both enable and metric.
        /// </summary>
        public async Task EnableTapInterface(CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();

            try
            {
                try
                {
                    Logger.Log(AlertLevels.Info, "EnableTapInterface for " + TapHardwareId);

                    var startInfo = new ProcessStartInfo(DevconPath, "enable " + TapHardwareId);
                    startInfo.HideConsoleWindow();

                    var process = Process.Start(startInfo);
                    if (process == null)
                    {
                        Logger.Log(AlertLevels.Fatal, "Error enabling the Tap interface: the process could not be created");
                        return;
                    }

                    await process.WaitForExitAsync(TimeSpan.FromSeconds(10), cancelToken).ConfigureAwait(false);

                    if (process.HasExited && process.ExitCode == 0)
                    {
                        Logger.Log(AlertLevels.Info, "Tap interface enabled using devcon");
                        return;
                    }

                    if (!process.HasExited)
                    {
                        Logger.Log(AlertLevels.Error, "Error enabling the tap interface: the process did not exit in a timely manner");
                    }
                    else
                    {
                        Logger.Log(AlertLevels.Error, $"Error enabling the tap interface: the process exited with code {process.ExitCode}");
                    }

                    return;
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    Logger.Log(AlertLevels.Info, $"EnableTapInterfaces: error while enabling: {e.Message}");

                    return;
                }
            }
            finally
            {
                // Metric 5 is applied to whatever matching interfaces exist, even when enabling
                // failed.
                await SetMetricForTapDevices(5, cancelToken).ConfigureAwait(false);
            }
        }

        public async Task EnableTapInterfaceIfDisabled(CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();

            var tapStatus = GetTapDeviceStatus();
            // A null status counts as the expected state, meaning no matching interface or no
            // list. Only Up skips the enable. Null and every other status go on to
            // EnableTapInterface.
            if (tapStatus == null)
            {
                Logger.Log(AlertLevels.Info, "OpenVPNInterfaceManager::EnableTapInterfaceIfDisabled: TAP status is null as expected.");
            }
            else if (tapStatus == OperationalStatus.Up)
            {
                Logger.Log(AlertLevels.Info, "OpenVPNInterfaceManager::EnableTapInterfaceIfDisabled: TAP is already up; returning.");
                return;
            }
            else
            {
                Logger.Log(AlertLevels.Error, $"OpenVPNInterfaceManager::EnableTapInterfaceIfDisabled: TAP status is {tapStatus}; expected null. Continuing with enable attempt.");
            }

            await EnableTapInterface(cancelToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when the interface list is unavailable or has no match. With several
        /// matches it logs at Fatal but still returns the first one's status. For example, with two
        /// matches listed as Down then Up, the result is Down.
        /// </summary>
        public OperationalStatus? GetTapDeviceStatus()
        {
            var interfaces = GetAllTapNetworkInterfaces()?.ToList();
            if (interfaces?.Count > 1)
            {
                Logger.Log(AlertLevels.Fatal, "OpenVPNInterfaceManager::GetTapDeviceStatus: Multiple relevant TAP devices detected");
            }

            if (interfaces == null)
            {
                return null;
            }

            var tapInterface = interfaces.FirstOrDefault();

            // "up" state means connected, any other means disabled
            return tapInterface?.OperationalStatus;
        }

        /// <summary>
        /// Mirrors EnableTapInterface with devcon disable and a 10 s cancellable wait, but without
        /// the metric step. Failures are logged, and only cancellation is rethrown.
        /// </summary>
        public async Task DisableTapInterface(CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();

            try
            {
                Logger.Log(AlertLevels.Info, "DisableTapInterface for " + TapHardwareId);

                var startInfo = new ProcessStartInfo(DevconPath, "disable " + TapHardwareId);
                startInfo.HideConsoleWindow();

                var process = Process.Start(startInfo);
                if (process == null)
                {
                    Logger.Log(AlertLevels.Fatal, "Error disabling the tap interface: the process could not be created");
                    return;
                }

                await process.WaitForExitAsync(TimeSpan.FromSeconds(10), cancelToken).ConfigureAwait(false);

                if (process.HasExited && process.ExitCode == 0)
                {
                    Logger.Log(AlertLevels.Info, "Tap interface disabled");
                    return;
                }

                if (!process.HasExited)
                {
                    Logger.Log(AlertLevels.Error, "Error disabling the tap interface: the process did not exit in a timely manner");
                }
                else
                {
                    Logger.Log(AlertLevels.Error, $"Error disabling the tap interface: the process exited with code {process.ExitCode}");
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Logger.Log(AlertLevels.Info, "Error while attempting to disable tap interface: " + e.Message);
            }
        }

        public async Task DisableTapInterfaceIfEnabled(CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();

            var tapStatus = GetTapDeviceStatus();
            // Null means no matching interface was found, so devcon is not run. Any non-null
            // status, Up or not, leads to a disable attempt, and only the log level differs.
            if (tapStatus == null)
            {
                Logger.Log(AlertLevels.Info, "Tap interface or interface's status is already null; skipping disable attempt");
                return;
            }

            if (tapStatus == OperationalStatus.Up)
            {
                Logger.Log(AlertLevels.Info, $"Tap interface status is {tapStatus} as expected");
            }
            else
            {
                Logger.Log(AlertLevels.Error, $"Tap interface's status is {tapStatus} but expected {OperationalStatus.Up}; continuing with disable attempt");
            }

            await DisableTapInterface(cancelToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null, not an empty sequence, when the availability service yields null. Callers
        /// distinguish the two cases. The Where filter is deferred, which is why callers
        /// materialize it with ToList before counting or iterating twice.
        /// </summary>
        public IEnumerable<NetworkInterface> GetAllTapNetworkInterfaces()
        {
            return this.Resolve<IAvailability>()
                .GetAllNetworkInterfacesOrNull()?
                .Where(i => i.Description.StartsWith(TapDescriptionPrefix, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs one netsh command per matching interface, one after another. A failure on one
        /// interface is logged and the loop moves on, while cancellation ends the whole loop. The
        /// exit code is logged at Info whatever its value, so a failed netsh run shows up only in
        /// that message.
        /// </summary>
        private async Task SetMetricForTapDevices(int metric, CancellationToken cancelToken)
        {
            var tapInterfaces = GetAllTapNetworkInterfaces()?.ToList();

            if ((tapInterfaces == null) || (tapInterfaces.Count == 0))
            {
                Logger.Log(AlertLevels.Info, "No tap adapters found to set metric on");
                return;
            }

            foreach (var tapInterface in tapInterfaces)
            {
                try
                {
                    // An interface named Ethernet 2 with metric 5 gives: interface ip set
                    // interface interface="Ethernet 2" metric=5 store=active. The quotes keep
                    // names with spaces together, and store=active limits the change to the
                    // current boot.
                    var arguments = $"interface ip set interface interface=\"{tapInterface.Name}\"" +
                        $" metric={metric}" +
                        $" store=active";

                    Logger.Log(AlertLevels.Debug, $"Setting metric for tap interface using command `netsh {arguments}`");

                    var startInfo = new ProcessStartInfo("netsh", arguments);
                    startInfo.HideConsoleWindow();

                    var netshProcess = new Process
                    {
                        StartInfo = startInfo,
                    };

                    _ = netshProcess.Start();

                    // The infinite timeout means only process exit or cancellation ends this wait.
                    // The HasExited check below covers the wait returning any other way.
                    await netshProcess.WaitForExitAsync(Timeout.InfiniteTimeSpan, cancelToken).ConfigureAwait(false);

                    if (!netshProcess.HasExited)
                    {
                        Logger.Log(AlertLevels.Fatal, $"Error setting interface metric: \"netsh {arguments}\" failed to exit");
                        continue;
                    }

                    Logger.Log(AlertLevels.Info, $"Set metric for interface: \"netsh {arguments}\" exited with code {netshProcess.ExitCode}");
                }
                catch (Exception err) when (!(err is OperationCanceledException))
                {
                    Logger.Log(AlertLevels.Fatal, $"Error while attempting to set metric for interface \"{tapInterface.Name}\": {err}");
                }
            }
        }

        #endregion
    }
}
