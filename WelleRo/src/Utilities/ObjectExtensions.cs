namespace WelleRo.Utilities
{
    using System;
    using Catel.IoC;

    /// <summary>
    /// Class containing extension method(s) to resolve services from any object's service locator.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Resolves the registered <typeparamref name="T"/>; throws when none is registered.
        /// </summary>
        public static T Resolve<T>(this object obj)
        {
            return obj.GetServiceLocator().ResolveType<T>();
        }

        /// <summary>
        /// Resolves the registered <typeparamref name="T"/>, or null when none is registered.
        /// </summary>
        public static T ResolveOrDefault<T>(this object obj)
        {
            return obj.GetServiceLocator().ResolveTypeAndReturnNullIfNotRegistered<T>();
        }

        /// <summary>
        /// Resolves the registered <typeparamref name="T"/>, or null when none is registered or
        /// creating it fails.
        /// </summary>
        public static T TryResolve<T>(this object obj)
        {
            try
            {
                return obj.ResolveOrDefault<T>();
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }
}
