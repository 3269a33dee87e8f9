/*
 * Builds a new, separate ServiceController for the given name on every call.
 */
using ServiceManager.Interfaces;

namespace ServiceManager.Classes
{
    public class ServiceControllerFactory : IServiceControllerFactory
    {
        public IServiceController CreateServiceController(string name)
        {
            return new ServiceController(name);
        }
    }
}
