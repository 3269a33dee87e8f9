/*
 * Wraps the controller for one named service. ServiceRepair creates it through
 * IServiceControllerFactory, reads GetStatus and StartType from it, and disposes it when the
 * repair object is disposed.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace ServiceManager.Interfaces
{
    public interface IServiceController : IDisposable
    {
        string ServiceName { get; set; }
        bool CanPauseAndContinue { get; }
        bool CanStop { get; }
        /// <summary>
        /// ServiceRepair treats each of the four pending states returned here as ServicePending,
        /// Stopped as ServiceStopped and Paused as ServicePaused.
        /// </summary>
        ServiceControllerStatus GetStatus();
        ServiceType ServiceType { get; }
        SafeHandle ServiceHandle { get; }
        ServiceStartMode StartType { get; }
        void Continue();
        void Pause();
        void Refresh();
        void Start();
        void Start(string[] args);
        void Stop();
        void WaitForStatus(ServiceControllerStatus desiredStatus);
        void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout);
        bool IsAnyState(params ServiceControllerStatus[] states);
        bool IsElevated();
        bool IsInstalled();
        bool IsPending();
        void Install(string assemblyPath, string logPath);
        void Uninstall(string assemblyPath, string logPath);
    }
}
