using System.ServiceProcess;

namespace ServiceManager.Interfaces
{
    /// <summary>
    /// Factory method that returns an <see cref="IServiceController"/> object for the given service.
    /// </summary>
    public interface IServiceControllerFactory
    {
        /// <summary>
        /// Returns a new controller that the caller owns and must dispose.
        /// </summary>
        IServiceController CreateServiceController(string name);
    }
}
