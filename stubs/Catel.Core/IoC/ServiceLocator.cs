// Stand-in for Catel.Core (not served by any registry): a thread-safe service locator holding a
// factory per service type.

using System;
using System.Collections.Generic;

namespace Catel.IoC
{
    public class ServiceLocator : IServiceLocator
    {
        private readonly Dictionary<Type, Func<object>> _registrations = new Dictionary<Type, Func<object>>();

        /// <summary>
        /// The one locator of the process.
        /// </summary>
        public static IServiceLocator Default { get; } = new ServiceLocator();

        public bool IsTypeRegistered<TService>()
        {
            lock (_registrations)
            {
                return _registrations.ContainsKey(typeof(TService));
            }
        }

        public void RegisterInstance<TService>(TService instance)
        {
            RegisterInstance(typeof(TService), instance);
        }

        public void RegisterInstance(Type serviceType, object instance)
        {
            lock (_registrations)
            {
                _registrations[serviceType] = () => instance;
            }
        }

        public void RegisterType<TService, TServiceImplementation>(RegistrationType registrationType)
            where TServiceImplementation : TService
        {
            lock (_registrations)
            {
                _registrations[typeof(TService)] = CreateFactory(typeof(TServiceImplementation), registrationType);
            }
        }

        public void RegisterTypeIfNotYetRegistered<TService, TServiceImplementation>()
            where TServiceImplementation : TService
        {
            lock (_registrations)
            {
                if (!_registrations.ContainsKey(typeof(TService)))
                {
                    _registrations[typeof(TService)] = CreateFactory(typeof(TServiceImplementation), RegistrationType.Singleton);
                }
            }
        }

        public TService ResolveType<TService>()
        {
            if (!TryGetFactory(typeof(TService), out var factory))
            {
                // An unregistered type throws InvalidOperationException in this stub, unlike
                // Catel, which throws its TypeNotRegisteredException.
                throw new InvalidOperationException($"The type '{typeof(TService).FullName}' is not registered.");
            }

            return (TService)factory();
        }

        public TService ResolveTypeAndReturnNullIfNotRegistered<TService>()
        {
            return TryGetFactory(typeof(TService), out var factory) ? (TService)factory() : default(TService);
        }

        public void RemoveType<TService>()
        {
            lock (_registrations)
            {
                _registrations.Remove(typeof(TService));
            }
        }

        private bool TryGetFactory(Type serviceType, out Func<object> factory)
        {
            // The factory runs outside the lock, so a constructor may resolve other services.
            lock (_registrations)
            {
                if (!_registrations.TryGetValue(serviceType, out factory) && Attribute.GetCustomAttribute(serviceType, typeof(DefaultImplementationAttribute)) is DefaultImplementationAttribute defaultImplementation)
                {
                    // A service that no one registers gets its default implementation, once.
                    factory = _registrations[serviceType] = CreateFactory(defaultImplementation.ImplementationType, RegistrationType.Singleton);
                }

                return factory != null;
            }
        }

        /// <summary>
        /// Only a parameterless constructor is used, unlike Catel's type factory, which also
        /// injects constructor parameters from the locator.
        /// </summary>
        private static Func<object> CreateFactory(Type implementationType, RegistrationType registrationType)
        {
            // Non-public constructors count: some services have only a private one.
            Func<object> create = () => Activator.CreateInstance(implementationType, nonPublic: true);
            if (registrationType == RegistrationType.Transient)
            {
                return create;
            }

            // A singleton is created on its first resolve, exactly once.
            var instance = new Lazy<object>(create);
            return () => instance.Value;
        }
    }
}
