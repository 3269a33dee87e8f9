/*
 * Adapts the framework ServiceController to IServiceController. Control and status calls go
 * straight to one wrapped instance. Elevation, install checks, start type and installer runs go to
 * an INativeMethods that is resolved from the service locator on each call. GetStatus refreshes
 * first, so repeated reads see the live status.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;

using Catel.IoC;

using ServiceManager.Interfaces;

namespace ServiceManager.Classes
{
    public class ServiceController : IServiceController
    {
        #region Fields
        /// <summary>
        /// Created once in the constructor for the given name and released by Dispose.
        /// </summary>
        private System.ServiceProcess.ServiceController SC;
        #endregion Fields
        public string ServiceName
        {
            get
            {
                return SC.ServiceName;
            }
            set
            {
                // Keeps the private name in step with the wrapped controller, since IsInstalled
                // reads the private copy.
                SC.ServiceName = serviceName = value;
            }
        }
        private string serviceName { get; set; }
        public bool CanPauseAndContinue => SC.CanPauseAndContinue;
        public bool CanShutdown => SC.CanShutdown;
        public bool CanStop => SC.CanStop;
        public ServiceType ServiceType => SC.ServiceType;
        /// <summary>
        /// Read from the service configuration on each access rather than from the wrapped
        /// controller, so a value just written by ChangeServiceConfiguration is what comes back.
        /// </summary>
        public ServiceStartMode StartType => GetServiceStartType();
        public SafeHandle ServiceHandle => SC.ServiceHandle;

        public ServiceController(string name)
        {
            serviceName = name;
            SC = new System.ServiceProcess.ServiceController(serviceName);
        }

        #region Service Status
        public ServiceControllerStatus GetStatus()
        {
            // The wrapped controller caches Status until Refresh is called; without this, waits
            // and preconditions would see a stale value.
            SC.Refresh();
            return SC.Status;
        }

        public void Continue()
        {
            SC.Continue();
        }

        public void ExecuteCommand(int command)
        {
            SC.ExecuteCommand(command);
        }

        public void Pause()
        {
            SC.Pause();
        }

        public void Refresh()
        {
            SC.Refresh();
        }

        public void Start()
        {
            SC.Start();
        }

        public void Start(string[] args)
        {
            SC.Start(args);
        }

        public void Stop()
        {
            SC.Stop();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            SC.WaitForStatus(desiredStatus);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            SC.WaitForStatus(desiredStatus, timeout);
        }

        public bool IsAnyState(params ServiceControllerStatus[] states)
        {
            var status = GetStatus();
            // An empty states array gives false.
            return states.Any(state => state == status);
        }

        public bool IsElevated()
        {
            return this.GetServiceLocator().ResolveType<INativeMethods>().InPrviligedMode();
        }

        public bool IsInstalled()
        {
            return this.GetServiceLocator().ResolveType<INativeMethods>().IsInstalled(serviceName);
        }

        public bool IsPending()
        {
            return IsAnyState(ServiceControllerStatus.ContinuePending, ServiceControllerStatus.PausePending, ServiceControllerStatus.StartPending, ServiceControllerStatus.StopPending);
        }

        private ServiceStartMode GetServiceStartType()
        {
            // The configuration's numeric start type is cast straight to ServiceStartMode.
            return (ServiceStartMode)this.GetServiceLocator().ResolveType<INativeMethods>().GetServiceConfiguration(this).StartType;
        }
        #endregion Service Status

        #region Service Installation
        public void Install(string path, string logPath)
        {
            // The log path is quoted inside the /LogFile switch so that a path with spaces stays
            // one argument.
            this.GetServiceLocator().ResolveType<INativeMethods>().CallInstaller(path, $"/LogFile=\"{logPath}\"");
        }

        public void Uninstall(string assemblyPath, string logPath)
        {
            // The "/u" switch comes first and selects uninstall mode for the same installer call.
            this.GetServiceLocator().ResolveType<INativeMethods>().CallInstaller("/u", assemblyPath, $"/LogFile=\"{logPath}\"");
        }
        #endregion Service Installation

        #region IDisposable Support
        public void Dispose()
        {
            SC.Dispose();
        }
        #endregion IDisposable Support
    }
}
