namespace WelleRo.Utilities
{
    using System;
    using Catel.IoC;

    /// <summary>
    /// Class containing extension method(s) for the <see cref="IServiceLocator"/> type.
    /// </summary>
    public static class ServiceLocatorExtensions
    {
        /// <summary>
        /// Registers a new instance of <typeparamref name="U"/> as an instance <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">The type of the instance to register.</typeparam>
        /// <typeparam name="U">The type to instantiate to register as the <typeparamref name="T"/>.</typeparam>
        /// <param name="serviceLocator">The service locator to use.</param>
        public static void RegisterNewInstance<T, U>(this IServiceLocator serviceLocator)
            where U : T, new()
        {
            // The discard lets the null check throw before any instance of U is created.
            _ = serviceLocator ?? throw new ArgumentNullException(nameof(serviceLocator));
            // A fresh U is built on every call and registered as the single instance for T.
            serviceLocator.RegisterInstance<T>(new U());
        }

        /// <summary>
        /// Registers a new instance of <typeparamref name="U"/> as an instance <typeparamref name="T"/> if the type
        /// has not been previously registered.
        /// </summary>
        /// <typeparam name="T">The type of the instance to register.</typeparam>
        /// <typeparam name="U">The type to instantiate to register as the <typeparamref name="T"/>.</typeparam>
        /// <param name="serviceLocator">The service locator to use.</param>
        public static void RegisterNewInstanceIfTypeNotRegistered<T, U>(this IServiceLocator serviceLocator)
            where U : T, new()
        {
            _ = serviceLocator ?? throw new ArgumentNullException(nameof(serviceLocator));
            // The check runs first so that U is never built when T is already registered. Check
            // and register are not one atomic step.
            if (!serviceLocator.IsTypeRegistered<T>())
            {
                serviceLocator.RegisterNewInstance<T, U>();
            }
        }

        /// <summary>
        /// Registers the specified instance if the type has not been previously registered.
        /// </summary>
        /// <typeparam name="T">The type of the instance to register.</typeparam>
        /// <param name="serviceLocator">The service locator to use.</param>
        /// <param name="instance">The instance.</param>
        public static void RegisterInstanceIfTypeNotRegistered<T>(this IServiceLocator serviceLocator, T instance)
        {
            _ = serviceLocator ?? throw new ArgumentNullException(nameof(serviceLocator));
            // Null is rejected even when T is already registered, so a null argument always
            // throws.
            _ = instance ?? throw new ArgumentNullException(nameof(instance));
            if (!serviceLocator.IsTypeRegistered<T>())
            {
                serviceLocator.RegisterInstance(instance);
            }
        }
    }
}
