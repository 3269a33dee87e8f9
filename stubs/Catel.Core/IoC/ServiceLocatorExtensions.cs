// Stand-in for Catel.Core (not served by any registry): the locator extensions the project calls.

namespace Catel.IoC
{
    public static class ServiceLocatorExtensions
    {
        /// <summary>
        /// Resolves through the given locator; throws when the service is not registered.
        /// </summary>
        public static TService ResolveType<TService>(this IServiceLocator serviceLocator)
        {
            return serviceLocator.ResolveType<TService>();
        }

        /// <summary>
        /// Every object reaches the one locator of the process.
        /// </summary>
        public static IServiceLocator GetServiceLocator(this object obj)
        {
            return ServiceLocator.Default;
        }

        /// <summary>
        /// Resolves through the default locator; null when the service is not registered.
        /// </summary>
        public static TService TryResolveType<TService>(this object obj)
        {
            return ServiceLocator.Default.ResolveTypeAndReturnNullIfNotRegistered<TService>();
        }
    }
}
