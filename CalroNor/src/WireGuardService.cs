/*
 * Installs, queries and removes a Windows service that runs a WireGuard tunnel through the Service
 * Control Manager. Add registers the host executable, with a /service argument and the config
 * path, under one fixed service name. If a service already has that name, Add calls Remove to take
 * it out first, then starts the new service and, by default, marks it for deletion. Status checks
 * open the same name with query-only rights. The adapter, pipe and tunnel names all come from the
 * config file name without its extension, and each SCM or service handle that is opened is closed
 * in a finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using Log;
using Catel.IoC;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Reflection;


namespace CalroNor
{
    public class WireGuardService
    {
        /// <summary>
        /// Set only by Add, to the config file's base name, and read by GetTunnelName. It stays
        /// empty until Add has run, and being static it is shared by all callers in the process.
        /// </summary>
        static string _tunnelName = String.Empty;
        /// <summary>
        /// Both imports bind the same WireGuardTunnelService export, one from each
        /// architecture-specific library, so the caller must pick the one matching the process
        /// bitness. CheckWireGuardLibraryExists makes the same choice. The config path is passed as
        /// a UTF-16 string.
        /// </summary>
        [DllImport(WireGuardConstants.TunnelLibraryName_amd64, CallingConvention = CallingConvention.Cdecl,
                    PreserveSig = true,
                    EntryPoint = "WireGuardTunnelService")]
        public static extern bool Run_amd64([MarshalAs(UnmanagedType.LPWStr)] string configFile);

        [DllImport(WireGuardConstants.TunnelLibraryName_x86, CallingConvention = CallingConvention.Cdecl,
                    PreserveSig = true,
                    EntryPoint = "WireGuardTunnelService")]
        public static extern bool Run_x86([MarshalAs(UnmanagedType.LPWStr)] string configFile);

        /// <summary>
        /// Every tunnel uses this one service name, so at most one such service is registered at a
        /// time. Add removes an existing one before creating another.
        /// </summary>
        static string _shortServiceName = WireGuardConstants.ShortName;

        protected static ILogger Logger
        {
            // Resolved from the Catel service locator on every access rather than cached.
            get { return ServiceLocator.Default.ResolveType<ILogger>(); }
        }

        public static WireGuardDriver.Adapter GetAdapter(string configFile)
        {
            // The adapter is named after the config file without its extension, so
            // "C:\cfg\wg0.conf" gives "wg0". GetPipe and Add derive the same name.
            return new WireGuardDriver.Adapter(Path.GetFileNameWithoutExtension(configFile));
        }

        /// <summary>
        /// Adds the specified tunnel service.
        /// </summary>
        /// <param name="configFile">The configuration file.</param>
        /// <param name="serverName">Name of the server.</param>
        /// <param name="ephemeral">if set to <c>true</c> the WireGuard service is marked with a self-destruct flag (recommended).</param>
        /// <returns>WireGuardErrorType.Success when the service was started; otherwise, an error code.</returns>
        public static WireGuardErrorType Add(string configFile, string serverName, bool ephemeral = true)
        {
            // Random id that ties together the start and end log entries of one call.
            Guid guid = Guid.NewGuid();
            // Each later step overwrites this value, so the last step to run decides the result. A
            // failed description change followed by a successful start returns Success. A
            // successful start followed by a failed ephemeral delete returns
            // FailedToDeleteService.
            WireGuardErrorType lastError = WireGuardErrorType.UnknownError;
            Logger.Log(AlertLevels.Information, $"WireGuardService::Add: Adding FenlatecWireGuardService ({guid})");

            _tunnelName = Path.GetFileNameWithoutExtension(configFile);

            string longServiceName = $"{WireGuardConstants.LongName} connected to {serverName}";
            string executablePath = GetExecutablePath();
            // The quotes keep paths with spaces as single arguments, for example "C:\Program
            // Files\App\App.exe" /service "C:\cfg\wg0.conf". The service runs the host program
            // with /service.
            string binaryPath = "\"" + executablePath + "\" /service " + "\"" + configFile + "\"";

            // Creating services needs AllAccess on the manager, so this fails without
            // administrative rights.
            IntPtr serviceControlManager = WireGuardWin32.OpenSCManager(null, null, WireGuardWin32.ScmAccessRights.AllAccess);
            if (serviceControlManager == IntPtr.Zero)
            {
                Logger.Log(AlertLevels.Error, $"WireGuardService::Add Could not OpenSCManager with AllAccess. Win32 error: {Marshal.GetLastWin32Error()}");
                lastError = WireGuardErrorType.SCManagerNotReachable;
            }
            try
            {
                // An existing service under the fixed name is closed and then removed through
                // Remove, which can wait up to about three minutes for it to stop. CreateService
                // would otherwise fail because the name is already taken.
                IntPtr service = WireGuardWin32.OpenService(serviceControlManager, _shortServiceName, WireGuardWin32.ServiceAccessRights.AllAccess);
                if (service != IntPtr.Zero)
                {
                    WireGuardWin32.CloseServiceHandle(service);
                    lastError = WireGuardService.Remove(true);
                }

                // The service starts on demand in its own process. The dependency string names the
                // Nsi and TcpIp services, separated by a null character, so the SCM starts both
                // before this one.
                service = WireGuardWin32.CreateService(serviceControlManager, _shortServiceName, longServiceName, WireGuardWin32.ServiceAccessRights.AllAccess, WireGuardWin32.ServiceType.Win32OwnProcess, WireGuardWin32.ServiceStartType.Demand, WireGuardWin32.ServiceError.Normal, binaryPath, null, IntPtr.Zero, "Nsi" + '\0' + "TcpIp", null, null);
                if (service == IntPtr.Zero)
                {
                    Logger.Log(AlertLevels.Error, $"WireGuardService::Add Could not CreateService with short name {_shortServiceName}, AllAccess. Win32 error: {Marshal.GetLastWin32Error()}");
                    lastError = WireGuardErrorType.FailedToCreateService;
                }

                try
                {

                    // With the unrestricted SID type, the service gets its own service SID in its
                    // token.
                    var sidType = WireGuardWin32.ServiceSidType.Unrestricted;
                    if (!WireGuardWin32.ChangeServiceConfig2(service, WireGuardWin32.ServiceConfigType.SidInfo, ref sidType))
                    {
                        Logger.Log(AlertLevels.Error, $"WireGuardService::Add Could not ChangeServiceConfig2 SidInfo. Win32 error: {Marshal.GetLastWin32Error()}");
                        lastError =  WireGuardErrorType.FailedToModifyService;
                    }
                    var description = new WireGuardWin32.ServiceDescription() { lpDescription = WireGuardConstants.Description };
                    if (!WireGuardWin32.ChangeServiceConfig2(service, WireGuardWin32.ServiceConfigType.Description, ref description))
                    {
                        Logger.Log(AlertLevels.Error, $"WireGuardService::Add Could not ChangeServiceConfig2 Description. Win32 error: {Marshal.GetLastWin32Error()}");
                        lastError = WireGuardErrorType.FailedToModifyService;
                    }

                    // Starting the service runs binaryPath, so the host program's /service
                    // handling takes over from here.
                    if(!WireGuardWin32.StartService(service, 0, null))
                    {
                        Logger.Log(AlertLevels.Error, $"WireGuardService::Add Could not start service. Win32 error: {Marshal.GetLastWin32Error()}");
                        lastError = WireGuardErrorType.FailedToStartService;
                    }
                    else
                    {
                        lastError = WireGuardErrorType.Success;
                    }
                    // When ephemeral is set, the service is marked for deletion right after it
                    // starts. The SCM then removes its entry once it stops and its handles are
                    // closed, so no registration remains after the tunnel ends.
                    if (ephemeral && !WireGuardWin32.DeleteService(service))
                    {
                        Logger.Log(AlertLevels.Error, $"WireGuardService::Add Could not delete service. WireGuardWin32 error: {Marshal.GetLastWin32Error()}");
                        lastError = WireGuardErrorType.FailedToDeleteService;
                    }
                }
                finally
                {
                    WireGuardWin32.CloseServiceHandle(service);
                }
            }
            finally
            {
                WireGuardWin32.CloseServiceHandle(serviceControlManager);
            }

            Logger.Log(AlertLevels.Information, $"WireGuardService::Add: Added FenlatecWireGuardService ({guid})");

            return lastError;
        }

        /// <summary>
        /// Removes the tunnel service from the Windows Service Manager.
        /// </summary>
        /// <param name="waitForStop">if set to <c>true</c> (default is true ) the service will be attempted to be stopped first before deletion</param>
        /// <returns>WireGuardErrorType.Success if the deletion succeeds or no service exists; otherwise, an error code.</returns>
        public static WireGuardErrorType Remove(bool waitForStop = true)
        {
            Guid guid = Guid.NewGuid();
            WireGuardErrorType lastError = WireGuardErrorType.UnknownError;
            Logger.Log(AlertLevels.Information, $"WireGuardService::Remove: Removing FenlatecWireGuardService ({guid})");

            // If the manager cannot be opened there is nothing to clean up, so the method returns
            // at once.
            IntPtr serviceControlManager = WireGuardWin32.OpenSCManager(null, null, WireGuardWin32.ScmAccessRights.AllAccess);
            if (serviceControlManager == IntPtr.Zero)
            {
                Logger.Log(AlertLevels.Error, $"WireGuardService::Remove Could not OpenSCManager AllAccess. Win32 error: {Marshal.GetLastWin32Error()}");
                lastError = WireGuardErrorType.ServiceNotReachable;
                return lastError;

            }
            try
            {
                Logger.Log(AlertLevels.Information, "WireGuardService::Remove: _shortServiceName:" + _shortServiceName);
                IntPtr service = WireGuardWin32.OpenService(serviceControlManager, _shortServiceName, WireGuardWin32.ServiceAccessRights.AllAccess);
                // A missing service counts as success, so calling Remove twice returns Success
                // both times.
                if (service == IntPtr.Zero)
                {
                    Logger.Log(AlertLevels.Information, "WireGuardService::Remove No WireGuard service was founded when prompted to remove one");
                    WireGuardWin32.CloseServiceHandle(service);
                    return WireGuardErrorType.Success;
                }

                try
                {
                    WireGuardWin32.ServiceStatus serviceStatus = new WireGuardWin32.ServiceStatus();
                    // The stop request is sent whatever waitForStop is. Its result is not used,
                    // and the polling below decides when to continue.
                    WireGuardWin32.ControlService(service, WireGuardWin32.ServiceControl.Stop, serviceStatus);
                    // Polls once a second, up to 180 times (about three minutes), and stops early
                    // when the state is Stopped or the query fails. With waitForStop false it does
                    // not wait and goes straight to deletion.
                    for (int i = 0; waitForStop && i < 180; i++)
                    {
                        if (!WireGuardWin32.QueryServiceStatus(service, serviceStatus))
                            break;
                        if (serviceStatus.dwCurrentState == WireGuardWin32.ServiceState.Stopped)
                            break;
                        Thread.Sleep(1000);
                    }
                    // A service already marked for deletion, for example by Add's ephemeral
                    // delete, is also treated as successfully removed.
                    if (!WireGuardWin32.DeleteService(service) && Marshal.GetLastWin32Error() != 0x430 /* ERROR_SERVICE_MARKED_FOR_DELETE */)
                    {
                        Logger.Log(AlertLevels.Error, $"WireGuardService::Remove Could not stop service. Win32 error: {Marshal.GetLastWin32Error()}");
                        lastError = WireGuardErrorType.FailedToDeleteService;
                    }
                    else
                    {
                        lastError = WireGuardErrorType.Success;
                    }
                }
                finally
                {
                    WireGuardWin32.CloseServiceHandle(service);
                }
            }
            finally
            {
                WireGuardWin32.CloseServiceHandle(serviceControlManager);
            }

            Logger.Log(AlertLevels.Information, $"WireGuardService::Remove: Removed FenlatecWireGuardService ({guid})");

            return lastError;
        }

        /// <summary>
        /// Returns true only when the state is Running. Any other state, NotFound and Unknown
        /// included, gives false, as do a missing config file and any exception.
        /// </summary>
        public static bool CheckWireGuardServiceExistsAndRunning(string configFile)
        {

            try
            {
                if (!File.Exists(configFile))
                {
                    Logger.Log(AlertLevels.Warning, "WireGuardService::CheckWireGuardServiceExistsAndRunning config file " + configFile + " does not exist.");
                    return false;
                }

                // Besides reading the state, this sets the config file owner to Administrators
                // (on Windows), which needs administrative rights.
                var serviceStatus = getServiceStatus(configFile);

                Logger.Log(AlertLevels.Information, $"WireGuardService::CheckWireGuardServiceExistsAndRunning: {"serviceStatus"}:{serviceStatus}");

                if (serviceStatus == WireGuardWin32.ServiceState.Running)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, "WireGuardService::CheckWireGuardServiceExistsAndRunning returned an error: " + ex.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Sets the config file's owner to Administrators without the platform check that
        /// getServiceStatus makes. It then opens the service with query-only rights just to test
        /// that the name exists. Any exception, such as lacking rights to change the owner, gives
        /// false.
        /// </summary>
        public static bool CheckWireGuardServiceExists(string configFile)
        {

            try
            {
                if (!File.Exists(configFile))
                {
                    Logger.Log(AlertLevels.Warning, "WireGuardService::CheckWireGuardServiceExists config file " + configFile + " does not exist.");
                    return false;
                }

                var fileSecurity = File.GetAccessControl(configFile);
                fileSecurity.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                File.SetAccessControl(configFile, fileSecurity);

                IntPtr serviceControlManager = WireGuardWin32.OpenSCManager(null, null, WireGuardWin32.ScmAccessRights.AllAccess);
                try
                {
                    IntPtr service = WireGuardWin32.OpenService(serviceControlManager, _shortServiceName, WireGuardWin32.ServiceAccessRights.QueryStatus);

                    bool exists = service != IntPtr.Zero;
                    if (exists)
                        WireGuardWin32.CloseServiceHandle(service);
                    return exists;

                }
                finally
                {
                    WireGuardWin32.CloseServiceHandle(serviceControlManager);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(AlertLevels.Error, "WireGuardService::CheckWireGuardServiceExists returned an error: " + ex.Message);
                return false;
            }
        }

        public static NamedPipeClientStream GetPipe(string configFile)
        {
            // For "wg0.conf" this gives "ProtectedPrefix\Administrators\WireGuard\wg0", a pipe on
            // the local machine.
            var pipeName = @"ProtectedPrefix" + "\\" + "Administrators" + "\\" + "WireGuard" + "\\" + Path.GetFileNameWithoutExtension(configFile);
            // The stream is returned unconnected, so the caller must call Connect before using it
            // and is responsible for disposing it.
            return new NamedPipeClientStream(pipeName);
        }

        public static bool CheckWireGuardLibraryExists ()
        {
            var exePath = GetExecutablePath();
            string directoryWhereLibraryMustExist = Path.GetDirectoryName(exePath);
            if (!Directory.Exists(directoryWhereLibraryMustExist))
            {
                return false;
            }

            // Chooses the library by process bitness, the same choice as between Run_amd64 and
            // Run_x86.
            var tunnelLibraryName = Environment.Is64BitProcess ? WireGuardConstants.TunnelLibraryName_amd64 : WireGuardConstants.TunnelLibraryName_x86;
            var tunnelLibraryPath = Path.Combine(directoryWhereLibraryMustExist, tunnelLibraryName);

            return File.Exists(tunnelLibraryPath);
        }

        public static bool CheckWireGuardNTDriverExists()
        {
            var exePath = GetExecutablePath();
            string directoryWhereLibraryMustExist = Path.GetDirectoryName(exePath);
            if (!Directory.Exists(directoryWhereLibraryMustExist))
            {
                return false;
            }

            // The same file name as WireGuardConstants.WireGuardLibraryName, looked for next to
            // the executable.
            var libraryName = "wireguard.dll";
            var driverPath = Path.Combine(directoryWhereLibraryMustExist, libraryName);

            return File.Exists(driverPath);
        }

        /// <summary>
        /// Returns the base name set by the last Add in this process, or an empty string if Add has
        /// not run.
        /// </summary>
        public static string GetTunnelName()
        {
            Logger.Log(AlertLevels.Information, "WireGuardService::GetTunnelName: _tunnelName:" + _tunnelName);
            return _tunnelName;
         }

        /// <summary>
        /// Returns NotFound when no service has the fixed name, and Unknown when the status query
        /// throws. Otherwise it returns the current state from the IntPtr overload.
        /// </summary>
        static WireGuardWin32.ServiceState getServiceStatus(string configFile)
        {
            // File owners are Windows ACLs, which Mono does not implement on other systems.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var fileSecurity = File.GetAccessControl(configFile);
                fileSecurity.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                File.SetAccessControl(configFile, fileSecurity);
            }

            IntPtr serviceControlManager = WireGuardWin32.OpenSCManager(null, null, WireGuardWin32.ScmAccessRights.AllAccess);

            try
            {
                // Query-only rights are enough to read the state, unlike the AllAccess that Add
                // and Remove request.
                IntPtr service = WireGuardWin32.OpenService(serviceControlManager, _shortServiceName, WireGuardWin32.ServiceAccessRights.QueryStatus);

                if (service == IntPtr.Zero)
                {
                    Logger.Log(AlertLevels.Information, "WireGuardService::GetServiceStatus: Service not found.");
                    return WireGuardWin32.ServiceState.NotFound;
                }

                try
                {
                    return getServiceStatus(service);
                }
                catch (Exception ex)
                {
                    Logger.Log(AlertLevels.Error, "WireGuardService::GetServiceStatus Retrieving WireGuard Service status returned an error: " + ex.Message);
                    return WireGuardWin32.ServiceState.Unknown;
                }
                finally
                {
                    WireGuardWin32.CloseServiceHandle(service);
                }
            }
            finally
            {
                WireGuardWin32.CloseServiceHandle(serviceControlManager);
            }
        }

        /// <summary>
        /// Logs the state either way, then throws on a failed query so that the string overload can
        /// turn the failure into Unknown.
        /// </summary>
        private static WireGuardWin32.ServiceState getServiceStatus(IntPtr service)
        {
            var status = new WireGuardWin32.ServiceStatus();
            bool ok = WireGuardWin32.QueryServiceStatus(service, status);
            Logger.Log(AlertLevels.Information, "WireGuardService::GetServiceStatus: serviceStatus:" + (ok ? status.dwCurrentState.ToString() : "Unknown"));
            if (!ok)
                throw new ApplicationException("Failed to query service status.");
            return status.dwCurrentState;
        }

        /// <summary>
        /// Returns the entry assembly's file path, falling back to this assembly, or an empty
        /// string if neither is found. Add builds the service command line from it, and both
        /// library checks look in its directory.
        /// </summary>
        static string GetExecutablePath()
        {
            string runningPath = string.Empty;

            // The program's assembly (QuaveVia.exe), whose Main runs the tunnel service; this
            // library's own assembly cannot be run.
            Assembly currentAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            if (currentAssembly != null)
            {
                runningPath = currentAssembly.Location;

                Logger.Log(AlertLevels.Warning, "WireGuardService::GetServiceStatus GetExecutingAssembly returned: " + runningPath);
            }

            return runningPath;
        }
    }
}
