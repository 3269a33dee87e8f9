/*
 * Declares an initializable service that exposes the current system alert. Its refresh methods
 * report success and can take a timeout and a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CybeDex.Structs;

namespace DrasaVo.Core.Services
{
    public interface ISystemAlertService : IInitializable
    {
        SystemAlertInfo SystemAlert { get; }

        Task<bool> TryRefreshSystemState();

        Task<bool> TryRefreshSystemState(TimeSpan timeout, CancellationToken token);
    }
}
