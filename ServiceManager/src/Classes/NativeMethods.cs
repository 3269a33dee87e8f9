using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using ServiceManager.Enums;
using ServiceManager.Interfaces;
using ServiceManager.Structs;
using ServiceProcess = System.ServiceProcess;

namespace ServiceManager.Classes
{
    public class NativeMethods : INativeMethods
    {
        /// <summary>
        /// Modifies information pertaining to a service. This function accesses the Service Control Manager (SCM)
        /// </summary>
        /// <param name="hService">Handle to the service. This handle is returned by the OpenService or CreateService function, and it must have the SERVICE_CHANGE_CONFIG access right.</param>
        /// <param name="nServiceType">SERVICE_NO_CHANGE or other to change the service type</param>
        /// <param name="nStartType">SERVICE_NO_CHANGE or other to change the service start mode</param>
        /// <param name="nErrorControl">SERVICE_NO_CHANGE or other to change the severity of errors</param>
        /// <param name="lpBinaryPathName">Name of the service binary file</param>
        /// <param name="lpLoadOrderGroup">Load order group indicating service start type ordering. NULL indicates no change.</param>
        /// <param name="lpdwTagId">Pointer to variable that receives tag ID</param>
        /// <param name="lpDependencies">Array of null-separated names of services or load ordering groups that the system must start before this service</param>
        /// <param name="lpServiceStartName">Name of the account under which the service should run, or either NT AUTHORITY\LocalService, NT AUTHORITY\NetworkService, or NT AUTHORITY\LocalSystem</param>
        /// <param name="lpPassword">Password for the service account</param>
        /// <param name="lpDisplayName">Display name for the service</param>
        /// <returns>True upon success, false on failure</returns>
        /// <remarks>https://msdn.microsoft.com/en-us/library/windows/desktop/ms683936(v=vs.85).aspx</remarks>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ChangeServiceConfig(SafeHandle hService, int nServiceType, int nStartType, int nErrorControl, [MarshalAs(UnmanagedType.LPTStr)] string lpBinaryPathName, [MarshalAs(UnmanagedType.LPTStr)] string lpLoadOrderGroup, IntPtr lpdwTagId, [MarshalAs(UnmanagedType.LPTStr)] string lpDependencies, [MarshalAs(UnmanagedType.LPTStr)] string lpServiceStartName, [MarshalAs(UnmanagedType.LPTStr)] string lpPassword, [MarshalAs(UnmanagedType.LPTStr)] string lpDisplayName);

        /// <summary>
        /// Retrieves the configuration parameters of the specified service.
        /// </summary>
        /// <param name="hService">Handle to the service. This handle is returned by the OpenService or CreateService function, and it must have the SERVICE_QUERY_CONFIG access right.</param>
        /// <param name="lpServiceConfig">Pointer to a buffer that receives the service configuration information</param>
        /// <param name="cbBufSize">Size of the buffer pointed to by the lpServiceConfig parameter, in bytes</param>
        /// <param name="pcbBytesNeeded">If the function succeeds, the return value is nonzero. if the function fails this is the required buffer size</param>
        /// <returns>True if success, false otherwise</returns>
        /// <remarks>https://msdn.microsoft.com/en-us/library/windows/desktop/ms684932(v=vs.85).aspx</remarks>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool QueryServiceConfig(SafeHandle hService, IntPtr lpServiceConfig, int cbBufSize, out int pcbBytesNeeded);

        /// <summary>
        /// Establishes a connection to the service control manager on the specified computer and opens the specified service control manager database
        /// </summary>
        /// <remarks>https://msdn.microsoft.com/en-us/library/windows/desktop/ms684323(v=vs.85).aspx</remarks>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr OpenSCManager([MarshalAs(UnmanagedType.LPTStr)] string machineName, [MarshalAs(UnmanagedType.LPTStr)] string databaseName, int access);

        /// <summary>
        /// Opens an existing service
        /// </summary>
        /// <param name="scmHandle">Handle to the service control manager database. The OpenSCManager function returns this handle.</param>
        /// <param name="serviceName">Name of the service to be opened</param>
        /// <param name="access">Access to the service</param>
        /// <remarks>https://msdn.microsoft.com/en-us/library/windows/desktop/ms684330(v=vs.85).aspx</remarks>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr OpenService(SafeHandle scmHandle, [MarshalAs(UnmanagedType.LPTStr)] string serviceName, int access);

        /// <summary>
        /// Changes the service configuration
        /// </summary>
        /// <param name="hService">Handle to the service</param>
        /// <param name="serviceType">Specifies the service type</param>
        /// <param name="startType">Specifies the service start type</param>
        /// <param name="errorControl">The severity of the error if the service fails to start during startup</param>
        /// <param name="binaryPathName">Fully qualified path to the service binary file</param>
        /// <param name="loadOrderGroup">Name of the load ordering group of which this service is a member</param>
        /// <param name="tagId">A pointer to a variable that receives a tag value that is unique in the group specified in the lpLoadOrderGroup parameter</param>
        /// <param name="dependencies">Array of null-separated names of services or load ordering groups that the system must start before this service</param>
        /// <param name="serviceStartName">The name of the account that the service process will be logged on as when it runs</param>
        /// <param name="password">Password of the account specified by the lpServiceStartName parameter</param>
        /// <param name="displayName">Display name to be used by service control programs to identify the service</param>
        public void ChangeServiceConfiguration(SafeHandle hService, int serviceType, int startType, int errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password, string displayName)
        {
            // The call result is checked right after the call so the last-error value still
            // belongs to ChangeServiceConfig and not to a later interop call.
            var success = ChangeServiceConfig(hService, serviceType, startType, errorControl, binaryPathName, loadOrderGroup, tagId, dependencies, serviceStartName, password, displayName);
            // On failure this throws Win32Exception carrying the Win32 error code, so callers see
            // the SCM reason instead of a bare false.
            ThrowLastW32IfFail(success, "Failed to change service configuration: ");
        }

        /// <summary>
        /// Retrieves the service configuration (e.g. <see cref="ServiceProcess.ServiceController.StartType" />). Required for services in a pending state.
        /// </summary>
        /// <param name="controller">Controller of the service</param>
        /// <returns>A structure with the service configuration</returns>
        public ServiceConfiguration GetServiceConfiguration(IServiceController controller)
        {
            // The "." machine name opens the SCM on the local computer; the handle is disposed by
            // the using block even if a later step throws.
            using (var scManagerHandle = new SafeServiceHandle(OpenSCManager(".", null, (int)ConfigurationOptions.QueryService)))
            {
                // Checks the wrapper object, not the raw handle value, so an IntPtr.Zero returned
                // by OpenSCManager is not caught by this test.
                ThrowLastW32IfFail(scManagerHandle != null, "Failed to open handle to the ServiceControllerManager");

                var serviceName = controller.ServiceName;

                // The service handle is requested with the same query access value as the SCM
                // handle; its using block closes before the SCM handle's does.
                using (var serviceHandle = new SafeServiceHandle(OpenService(scManagerHandle, serviceName, (int)ConfigurationOptions.QueryService)))
                {
                    ThrowLastW32IfFail(serviceHandle != null, "Failed to open handle to service " + serviceName);

                    var bufferSize = 0;
                    bool queryConfigurationSuccess;
                    int bytesNeeded;

                    // The first call passes a null buffer of size zero on purpose, so it fails and
                    // reports the needed size in bytesNeeded.
                    queryConfigurationSuccess = QueryServiceConfig(serviceHandle, IntPtr.Zero, bufferSize, out bytesNeeded);
                    // Only ERROR_INSUFFICIENT_BUFFER counts as the expected result of the sizing
                    // call; any other error, such as a missing service, throws here.
                    ThrowLastW32IfFail(Marshal.GetLastWin32Error() == (int)ServiceConfigurationErrors.InsufficientBuffer, "Failed to query service config due to error when calculating buffer size");

                    var configurationPointer = IntPtr.Zero;
                    try
                    {
                        // The buffer holds the fixed structure plus the strings it points to,
                        // which is why the size reported by the system is used rather than the
                        // structure's size.
                        configurationPointer = Marshal.AllocHGlobal(bytesNeeded);
                        // The second call reuses bytesNeeded as both input size and output, so the
                        // value is overwritten after it has been used.
                        queryConfigurationSuccess = QueryServiceConfig(serviceHandle, configurationPointer, bytesNeeded, out bytesNeeded);
                        ThrowLastW32IfFail(queryConfigurationSuccess, "Failed to query service configuration");

                        // The structure is copied out before the finally block frees the buffer;
                        // its string fields must be marshalled during this copy, because the
                        // memory they point into is released straight after.
                        var configurationObject = Marshal.PtrToStructure(configurationPointer, typeof(ServiceConfiguration));
                        return (ServiceConfiguration)configurationObject;
                    }
                    finally
                    {
                        // Guards against freeing when AllocHGlobal threw before the pointer was
                        // assigned.
                        if (configurationPointer != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(configurationPointer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the calling thread's last-error code value. The last-error code is maintained on a per-thread basis.
        /// </summary>
        /// <returns>An 32-bit unsigned value in numeric form.</returns>
        /// <remarks>https://msdn.microsoft.com/en-us/library/windows/desktop/ms679360(v=vs.85).aspx</remarks>
        public int GetLastW32Error()
        {
            // Only meaningful directly after a P/Invoke declared with SetLastError = true on the
            // same thread.
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Determines if the current process is running as an administrator.
        /// </summary>
        /// <returns>True if the current process is running as an administrator, false otherwise.</returns>
        public bool InPrviligedMode()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // Under UAC this is true only for an elevated token; an administrator running
            // unelevated gets false.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Determines if any service in the service control manager has the specified name
        /// </summary>
        /// <param name="name">Service name to search for</param>
        /// <returns>True if the service control manager contains a service with the given name, false otherwise</returns>
        public bool IsInstalled(string name)
        {
            // The name comparison is ordinal and case sensitive, so a name that differs only in
            // case is reported as not installed.
            var service = ServiceProcess.ServiceController.GetServices()?.FirstOrDefault(sc => sc.ServiceName == name);
            return service != null;
        }

        /// <summary>
        /// Installs or uninstalls the specified executable file by using the command-line utility InstallUtil
        /// </summary>
        /// <param name="args">Command-line arguments entered along with the path to the executable file</param>
        public void CallInstaller(params string[] args)
        {
            // Runs the install or uninstall in this process; InstallHelper throws on failure
            // instead of returning a code.
            ManagedInstallerClass.InstallHelper(args);
        }

        /// <summary>
        /// Throws a <see cref="Win32Exception" /> if the success condition wasn't fulfilled using the calling thread's
        /// last-error code value.
        /// </summary>
        /// <param name="success">Boolean condition to check for</param>
        /// <exception cref="Win32Exception">Threw if success is false</exception>
        private void ThrowLastW32IfFail(bool success, string message)
        {
            if (!success)
            {
                // The error code is read first, before building the message, so nothing else can
                // overwrite it.
                var lastWin32Error = Marshal.GetLastWin32Error();
                throw new Win32Exception(lastWin32Error, $"{message}: {lastWin32Error}.");
            }
        }
    }

}
