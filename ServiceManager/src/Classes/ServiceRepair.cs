using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Catel.IoC;
using WelleRo.TeltaLix;
using WelleRo.Utilities;
using Log;
using ServiceManager.Enums;
using ServiceManager.Interfaces;
using ServiceProcess = System.ServiceProcess;

namespace ServiceManager.Classes {
    public class ServiceRepair : IServiceRepair, IDisposable {
        /// <summary>
        /// Kept in step with ServiceOptions.ServiceName, because the helper tool acts on that name.
        /// </summary>
        public string ServiceName { get; } = "VelneLor";
        public string LogPath { get; set; }
        /// <summary>
        /// Total wall-clock limit for one helper run, 60 seconds, checked every PollingInterval.
        /// </summary>
        public TimeSpan Timeout { get; } = TimeSpan.FromSeconds(value: 60);
        public TimeSpan PollingInterval { get; } = TimeSpan.FromMilliseconds(value: 250);

        private string UtilityPath;
        private IServiceController SC;
        private CancellationToken? Token;
        /// <summary>
        /// Pending retries: with waitsAllowed = 2, up to 3 waits of 3 seconds each (9 seconds)
        /// before giving up.
        /// </summary>
        private TimeSpan pendingTimeout = TimeSpan.FromSeconds(value: 3);
        private readonly int waitsAllowed = 2;
        private int waitsTried = 0;

        private ILogger logger => this.GetServiceLocator().ResolveType<ILogger>();

        /// <summary>
        /// Only this constructor sets UtilityPath; an instance made with the name-only constructor
        /// keeps it null, and every launch then fails the file check.
        /// </summary>
        public ServiceRepair() : this(serviceName: "VelneLor")
        {
            var execPath = this.GetServiceLocator().ResolveType<IInformation>().ApplicationPath;
            var execDir = this.GetServiceLocator().ResolveType<IFileUtilities>().GetDirectoryName(execPath);
            UtilityPath = this.GetServiceLocator().ResolveType<IFileUtilities>().Combine(execDir, "ServiceManager.exe");
        }

        public ServiceRepair(string serviceName)
        {
            // Registration must run before the null check, because that check logs through the
            // resolved logger.
            Init();

            if (string.IsNullOrEmpty(serviceName))
            {
                logger.Log(AlertLevels.Error, $"Cannot create ServiceRepair with null or empty string.");
                // The parameter name given to the exception is "name" as written, not
                // "serviceName".
                throw new ArgumentException("Service name cannot be null or empty", "name");
            }

            ServiceName = serviceName;
            // SC is created once per instance and reused by every diagnosis and repair until
            // Dispose.
            SC = this.GetServiceLocator().ResolveType<IServiceControllerFactory>().CreateServiceController(ServiceName);
        }

        private void Init()
        {
            // Initialize Service Locator services
            ServiceControlManagerSetting.Apply();
            this.GetServiceLocator().RegisterTypeIfNotYetRegistered<IFileUtilities, FileUtilities>();
            this.GetServiceLocator().RegisterTypeIfNotYetRegistered<IInformation, Information>();
            this.GetServiceLocator().RegisterTypeIfNotYetRegistered<ILogger, ConsoleLogger>();
            this.GetServiceLocator().RegisterTypeIfNotYetRegistered<INativeMethods, NativeMethods>();
            this.GetServiceLocator().RegisterTypeIfNotYetRegistered<IServiceControllerFactory, ServiceControllerFactory>();
        }

        /// <summary>
        /// Diagnose the service on whether it is in pending state, paused, stopped, or not installed.
        /// </summary>
        /// <returns>
        /// <see cref="ServiceDiagnosis" /> if there is an issue with the service
        /// </returns>
        public ServiceDiagnosis DiagnoseService()
        {
            var isInstalled = this.GetServiceLocator().ResolveType<INativeMethods>().IsInstalled(ServiceName);
            // The installation check comes first because querying status on a missing service
            // throws.
            if (!isInstalled) return ServiceDiagnosis.ServiceNotInstalled;

            var status = SC.GetStatus();
            switch (status)
            {
                case ServiceProcess.ServiceControllerStatus.StartPending:
                case ServiceProcess.ServiceControllerStatus.StopPending:
                case ServiceProcess.ServiceControllerStatus.ContinuePending:
                case ServiceProcess.ServiceControllerStatus.PausePending:
                    return ServiceDiagnosis.ServicePending;

                case ServiceProcess.ServiceControllerStatus.Stopped:
                    return ServiceDiagnosis.ServiceStopped;

                case ServiceProcess.ServiceControllerStatus.Paused:
                    return ServiceDiagnosis.ServicePaused;

                default:
                    return ServiceDiagnosis.NoIssueFound;
            }
        }

        /// <summary>
        /// If the service is in a pending state, paused, or stopped, attempt to repair it
        /// </summary>
        /// <returns>True if service was repaired or no issue was found, false otherwise</returns>
        /// <remarks>
        /// This method will take up to <see cref="Timeout" /> +
        /// <see cref="ServiceManager.ShortTimeout" /> + 2*<see cref="ServiceManager.LongTimeout" /> seconds to return
        ///
        /// Call this method from another thread if needed to prevent the UI thread from
        /// becoming unresponsive, or use <see cref="RepairServiceAsync" /> to run the
        /// operation on a thread pooled thread
        /// </remarks>
        public bool RepairService()
        {
            var diagnosis = DiagnoseService();
            return diagnosis == ServiceDiagnosis.NoIssueFound || RepairService(diagnosis);
        }

        /// <summary>
        /// If the service is in a pending state, paused, or stopped, attempt to repair it
        /// </summary>
        /// <returns>True if service was repaired or no issue was found, false otherwise</returns>
        /// <remarks>
        /// This method will take up to <see cref="Timeout" /> +
        /// <see cref="ServiceManager.ShortTimeout" /> + 2*<see cref="ServiceManager.LongTimeout" /> seconds to return
        ///
        /// This method is a wrapper around <see cref="RepairService" />, and runs on a thread pooled thread
        /// to prevent the UI from blocking
        /// </remarks>
        public async Task<bool> RepairServiceAsync()
        {
            return await Task.Run(() => RepairService());
        }

        /// <summary>
        /// Repairs the service with the specified diagnosis, implying that other checks were run to
        /// determine what type of repair should be administered
        /// </summary>
        /// <param name="diagnosis"></param>
        /// <returns>True if service was repaired, false otherwise</returns>
        /// <remarks>
        /// This method will take up to <see cref="Timeout" /> +
        /// <see cref="ServiceManager.ShortTimeout" /> + 2*<see cref="ServiceManager.LongTimeout" /> seconds to return
        ///
        /// Call this method from another thread if needed to prevent the UI thread from
        /// becoming unresponsive, or use <see cref="RepairServiceAsync" /> to run the
        /// operation on a thread pooled thread
        /// </remarks>
        public bool RepairService(ServiceDiagnosis diagnosis)
        {
            if (SC == null)
            {
                logger.Log(AlertLevels.Error, $"Could not repair service: ServiceController has not been properly initialized.");
                return false;
            }

            switch (diagnosis)
            {
                case ServiceDiagnosis.ServicePending:
                    // The check uses <=, so waitsTried values 0, 1 and 2 all wait: three waits in
                    // total with waitsAllowed = 2.
                    if (waitsTried <= waitsAllowed)
                    {
                        logger.Log(AlertLevels.Warning, $"Service {ServiceName} is in pending state: Waiting {pendingTimeout.Seconds} seconds to try again.");
                        System.Threading.Thread.Sleep(pendingTimeout);
                        waitsTried++;
                        // Recurses through a fresh diagnosis, so a service that leaves the pending
                        // state is repaired by its new state; recursion depth is bounded by
                        // waitsAllowed.
                        return RepairService();
                    }
                    logger.Log(AlertLevels.Error, $"Failed to repair service {ServiceName}: service in pending state for too long.");
                    // The counter is reset when the method gives up, so the next call starts with
                    // a full set of waits.
                    waitsTried = 0;
                    return false;

                case ServiceDiagnosis.ServicePaused:
                    waitsTried = 0;
                    logger.Log(AlertLevels.Warning, $"Service {ServiceName} is paused. Attempting to continue service.");
                    return RepairWithCommands(ServiceCommand.Continue);

                case ServiceDiagnosis.ServiceStopped:
                    waitsTried = 0;
                    logger.Log(AlertLevels.Information, $"Service {ServiceName} is stopped. Attempting to start service.");
                    return RepairWithCommands(ServiceCommand.Start);

                case ServiceDiagnosis.ServiceNotInstalled:
                    waitsTried = 0;
                    logger.Log(AlertLevels.Information, $"Service {ServiceName} is not installed. Attempting to install service.");
                    // Flags combine into one helper run that installs and then starts.
                    return RepairWithCommands(ServiceCommand.Install | ServiceCommand.Start);

                default:  // (diagnosis == ServiceDiagnosis.NoIssueFound)
                    logger.Log(AlertLevels.Error, $"Failed to repair {ServiceName} service: no issue found with the service.");
                    return false;
            }
        }

        /// <summary>
        /// Determines whether a service will start automatically on reboot
        /// </summary>
        /// <returns>True if the service is set to automatically start after reboot, false otherwise</returns>
        public bool IsSetToAutoStart()
        {
            // StartType reads the configuration the controller holds, so it can differ from a
            // change made outside this process.
            return SC.StartType == ServiceProcess.ServiceStartMode.Automatic;
        }

        /// <summary>
        /// Sets the service to start automatically upon reboot
        /// </summary>
        /// <returns>True if the service was set to automatically start, false if it already was or the change failed</returns>
        public bool SetToAutoStart()
        {
            if (IsSetToAutoStart())
            {
                logger.Log(AlertLevels.Information, $"Service {SC.ServiceName} already set to start automatically.");
                // Returns false when nothing needed changing, so callers cannot tell this apart
                // from a failure by the result alone.
                return false;
            }

            logger.Log(AlertLevels.Information, $"Attempting to set service {SC.ServiceName} to start automatically.");
            return RepairWithCommands(ServiceCommand.EnableAutoStart);
        }

        /// <summary>
        /// Sets the service to start automatically upon reboot by running on a thread pooled thread
        /// </summary>
        /// <returns>True if the service was set to automatically start, false if it already was or the change failed</returns>
        public async Task<bool> SetToAutoStartAsync()
        {
            return await Task.Run(() => SetToAutoStart());
        }

        /// <summary>
        /// Runs the ServiceManager utility on a new process with the repair commands entered as arguments
        /// </summary>
        /// <param name="commands">The commands to run the utility with</param>
        /// <returns>True if process exit code was 0, false if the process timed out or exit code was not 0</returns>
        private bool RepairWithCommands(ServiceCommand commands)
        {
            // LogPath is wrapped in quotes so a path with spaces stays one argument; a null
            // LogPath is passed as an empty quoted argument.
            return LaunchRepairUtility(ServiceCommandOperations.ToNumericString(commands), "\"" + LogPath + "\"") == 0;
        }

        /// <summary>
        /// Launches the ServiceManager utility executable on a new process
        /// </summary>
        /// <param name="args">Arguments to pass into the utility executable</param>
        /// <returns>The process exit code, or -1 if the process timed out or was cancelled</returns>
        private int LaunchRepairUtility(params string[] args)
        {
            if (!this.GetServiceLocator().ResolveType<IFileUtilities>().FileExists(UtilityPath))
            {
                logger.Log(AlertLevels.Error, "The specified path to the ServiceManager utility assembly is invalid.");
                return -1;
            }

            // UseShellExecute with the "runas" verb asks for elevation; declining the UAC prompt
            // makes Start throw Win32Exception, which is caught below.
            var startInfo = new ProcessStartInfo()
            {
                Arguments = String.Join(" ", args),
                FileName = UtilityPath,
                WorkingDirectory = this.GetServiceLocator().ResolveType<IFileUtilities>().GetDirectoryName(UtilityPath),
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Minimized,
                Verb = "runas",
            };

            using (var process = new Process() { StartInfo = startInfo })
            {
                // Local time is used for the timeout, so a clock change during the run can shorten
                // or stretch it.
                var startTime = DateTime.Now;
                try
                {
                    logger.Log(AlertLevels.Information, "Launching service-repair utility with arguments: \n\t" + String.Join(",\n\t", args) + ".");
                    process.Start();
                }
                catch (Win32Exception w32x)
                {
                    logger.Log(AlertLevels.Error, $"ServiceManager utility process failed to start: {w32x}");
                    return -1;
                }

                while (!process.HasExited)
                {
                    // After a kill the loop goes on until HasExited is true; the exit code read
                    // afterwards comes from the killed process, not -1.
                    if ((DateTime.Now - startTime) >= Timeout)
                    {
                        // Quit the process if the operation has been too long
                        logger.Log(AlertLevels.Error, $"ServiceManager utility took longer than {Timeout.TotalSeconds} seconds to respond. Attempting to kill process...");
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception ex)  // If kill failed for some reason, log the error and return
                        {
                            logger.Log(AlertLevels.Error, $"Could not kill ServiceManager utility process after timeout due to unexpected exception {ex.GetType()}: {ex.Message}");
                            return -1;
                        }
                    }

                    if (Token.HasValue)
                    {
                        if (Token.Value.IsCancellationRequested)
                        {
                            logger.Log(AlertLevels.Error, $"Cancellation requested. Attempting to kill ServiceManager utility process...");
                            try
                            {
                                process.Kill();
                            }
                            catch (Exception ex)
                            {
                                logger.Log(AlertLevels.Error, $"Could not kill ServiceManager utility process after cancellation request due to unexpected exception {ex.GetType()}: {ex.Message}");
                            }
                            finally
                            {
                                // Rethrows as OperationCanceledException whether or not the kill
                                // worked, so a cancellation never returns normally.
                                Token.Value.ThrowIfCancellationRequested();
                            }
                        }
                    }

                    // Polling keeps this thread blocked for the whole run, which is why the async
                    // wrappers move the work to the thread pool.
                    System.Threading.Thread.Sleep(PollingInterval);
                }

                try
                {
                    return process.ExitCode;
                }
                catch (Exception ex)
                {
                    logger.Log(AlertLevels.Error, $"Could not retrieve process exit code for ServiceManager utility due to unexpected exception {ex.GetType()}: {ex.Message}");
                    return -1;
                }
            }
        }
        /// <summary>
        /// Adds a <see cref="CancellationToken" /> to this class, allowing asynchronous calls to be cancelled.
        /// </summary>
        /// <param name="token">Token to use for cancelling operations</param>
        public void EnableCancellation(CancellationToken? token)
        {
            // The token is held in the instance and read by every later launch until
            // ResetCancellation.
            Token = token;
        }

        /// <summary>
        /// Sets the token value to null, prepping this class for repair operations that do not support cancellation.
        /// </summary>
        public void ResetCancellation()
        {
            EnableCancellation(null);
        }

        public void Dispose()
        {
            // After Dispose, SC is null, so RepairService returns false and the auto-start methods
            // throw.
            SC?.Dispose();
            SC = null;
            LogPath = null;
            UtilityPath = null;
        }
    }
}
