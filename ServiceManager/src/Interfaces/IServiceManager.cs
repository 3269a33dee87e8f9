/*
 * Runs commands on a service, either one at a time or as combined ServiceCommand flags, for
 * example Install | Start, which is 6.
 */
using System;
using System.ServiceProcess;
using ServiceManager.Enums;

namespace ServiceManager.Interfaces
{
    public interface IServiceManager : IDisposable
    {
        bool Disposed { get; }
        bool RunCommands(ServiceCommand commands);
        bool ContinueService();
        bool InstallService();
        bool PauseService();
        bool StartService(string[] args = null);
        bool StopService();
        bool UninstallService();
        bool ChangeStartMode(ServiceStartMode mode);
        void WaitForNotPending(bool enforce = true);
        void WaitForStatus(ServiceControllerStatus status, bool throwException = false);
    }
}
