/*
 * Diagnoses a service and repairs it by launching a utility process. EnableCancellation stores a
 * token that is checked while that process runs, and ResetCancellation clears it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ServiceManager.Enums;

namespace ServiceManager.Interfaces
{
    public interface IServiceRepair : IDisposable
    {
        string ServiceName { get; }
        string LogPath { get; set; }
        TimeSpan Timeout { get; }
        TimeSpan PollingInterval { get; }
        ServiceDiagnosis DiagnoseService();
        bool RepairService();
        Task<bool> RepairServiceAsync();
        bool RepairService(ServiceDiagnosis diagnosis);
        bool IsSetToAutoStart();
        bool SetToAutoStart();
        Task<bool> SetToAutoStartAsync();
        void EnableCancellation(CancellationToken? token);
        void ResetCancellation();
    }
}
