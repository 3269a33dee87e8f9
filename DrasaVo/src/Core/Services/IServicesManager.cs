/*
 * Defines the Initialize contract shared by services, and a manager whose callers can await
 * initialization finishing.
 */
using System.Threading.Tasks;
using DrasaVo.Core.Utilities;

namespace DrasaVo.Core.Services
{
    public interface IInitializable
    {
        Task Initialize();
    }

    internal interface IServicesManager : IInitializable
    {
        Task WaitForInitialization();
    }

}
