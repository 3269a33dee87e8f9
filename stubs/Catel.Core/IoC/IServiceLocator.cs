// Stand-in for Catel.Core (not served by any registry): the service locator interface, with the
// members in the forms the project calls.

using System;

namespace Catel.IoC
{
    /// <summary>
    /// Keeps one registration per service type: an instance, a lazily created singleton, or a type
    /// created anew on every resolve.
    /// </summary>
    public interface IServiceLocator
    {
        bool IsTypeRegistered<TService>();

        /// <summary>Registers the instance under the static type <typeparamref name="TService"/>, replacing any earlier registration.</summary>
        void RegisterInstance<TService>(TService instance);

        void RegisterInstance(Type serviceType, object instance);

        void RegisterType<TService, TServiceImplementation>(RegistrationType registrationType)
            where TServiceImplementation : TService;

        /// <summary>Does nothing when the service is registered; else registers a singleton created on first resolve.</summary>
        void RegisterTypeIfNotYetRegistered<TService, TServiceImplementation>()
            where TServiceImplementation : TService;

        /// <summary>Throws when the service is not registered.</summary>
        TService ResolveType<TService>();

        TService ResolveTypeAndReturnNullIfNotRegistered<TService>();

        void RemoveType<TService>();
    }

    public enum RegistrationType
    {
        Singleton,
        Transient
    }
}
