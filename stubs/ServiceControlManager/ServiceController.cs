// Stand-in for the Windows service control manager (advapi32 and System.ServiceProcess, which
// Mono does not implement): the controller of one service, on the services kept by
// InstalledService.
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

using Catel.IoC;

using ServiceManager.Interfaces;

namespace ServiceControlManager
{
    public class ServiceControllerFactory : IServiceControllerFactory
    {
        public IServiceController CreateServiceController(string name)
        {
            return new ServiceController { ServiceName = name };
        }
    }

    /// <summary>
    /// Reads the service anew on every call, so it sees what other programs did to it.
    /// </summary>
    public class ServiceController : IServiceController
    {
        public string ServiceName { get; set; }
        /// <summary>
        /// True whenever the service is not stopped, whatever the service accepts, where the
        /// framework reports whether the running service accepts pause and continue.
        /// </summary>
        public bool CanPauseAndContinue => CanStop;
        public bool CanStop => GetStatus() != ServiceControllerStatus.Stopped;
        public ServiceType ServiceType => ServiceType.Win32OwnProcess;
        /// <summary>
        /// A new handle on each read, with no native handle behind it; it only carries the name,
        /// which NativeMethods reads back.
        /// </summary>
        public SafeHandle ServiceHandle => new ServiceHandle(ServiceName);
        public ServiceStartMode StartType => (ServiceStartMode)this.GetServiceLocator().ResolveType<INativeMethods>().GetServiceConfiguration(this).StartType;

        public ServiceControllerStatus GetStatus()
        {
            return Service().Status;
        }

        public void Continue()
        {
            var service = Service(ServiceControllerStatus.Paused);
            service.Signal("USR2");
            service.Paused = false;
            service.Save();
        }

        public void Pause()
        {
            var service = Service(ServiceControllerStatus.Running);
            service.Signal("USR1");
            service.Paused = true;
            service.Save();
        }

        public void Refresh()
        {
        }

        public void Start()
        {
            Start(new string[0]);
        }

        public void Start(string[] args)
        {
            Service(ServiceControllerStatus.Stopped).Start(args);
        }

        public void Stop()
        {
            Service(ServiceControllerStatus.Running, ServiceControllerStatus.Paused).Signal("TERM");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (GetStatus() != desiredStatus)
            {
                if (watch.Elapsed > timeout)
                {
                    throw new System.ServiceProcess.TimeoutException($"Service {ServiceName} did not reach {desiredStatus} in {timeout}.");
                }
                Thread.Sleep(250);
            }
        }

        public bool IsAnyState(params ServiceControllerStatus[] states)
        {
            return states.Contains(GetStatus());
        }

        public bool IsElevated()
        {
            return this.GetServiceLocator().ResolveType<INativeMethods>().InPrviligedMode();
        }

        public bool IsInstalled()
        {
            return this.GetServiceLocator().ResolveType<INativeMethods>().IsInstalled(ServiceName);
        }

        public bool IsPending()
        {
            // Always false here, because Status only ever gives Stopped, Running or Paused, and
            // Pause and Continue record the new state as soon as the signal is sent, where the
            // framework's status passes through pending states.
            return IsAnyState(ServiceControllerStatus.ContinuePending, ServiceControllerStatus.PausePending, ServiceControllerStatus.StartPending, ServiceControllerStatus.StopPending);
        }

        public void Install(string assemblyPath, string logPath)
        {
            this.GetServiceLocator().ResolveType<INativeMethods>().CallInstaller(assemblyPath, $"/LogFile=\"{logPath}\"");
        }

        public void Uninstall(string assemblyPath, string logPath)
        {
            this.GetServiceLocator().ResolveType<INativeMethods>().CallInstaller("/u", assemblyPath, $"/LogFile=\"{logPath}\"");
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Throws as the framework's controller does when the service is missing or not in one of
        /// the given states.
        /// </summary>
        private InstalledService Service(params ServiceControllerStatus[] states)
        {
            var service = InstalledService.Find(ServiceName) ?? throw new InvalidOperationException($"Service {ServiceName} was not found.");
            if (states.Length > 0 && !states.Contains(service.Status))
            {
                throw new InvalidOperationException($"Service {ServiceName} is {service.Status}.");
            }
            return service;
        }
    }

    /// <summary>
    /// A handle to a service, which names it.
    /// </summary>
    public class ServiceHandle : SafeHandle
    {
        public string ServiceName { get; }

        public ServiceHandle(string serviceName) : base(IntPtr.Zero, false)
        {
            ServiceName = serviceName;
        }

        public override bool IsInvalid => false;

        protected override bool ReleaseHandle()
        {
            return true;
        }
    }
}
