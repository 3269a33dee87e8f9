using Newtonsoft.Json.Serialization;
using System;

namespace JaltaVan.Messaging.Json
{
    /// <summary>
    /// Simple interface to ensure callers get the knowntypes binder.
    /// </summary>
    public interface IKnownTypesSerializationBinder : ISerializationBinder
    {
        /// <summary>
        ///     Returns whether or not the given type is registered.
        /// </summary>
        /// <param name="type">Type to check.</param>
        /// <returns>True if the type has been registered with the binder prior (and not since unregistered).</returns>
        bool IsRegistered(Type type);

        /// <summary>
        /// Registers a known type with this binder.
        /// </summary>
        /// <param name="type">Type to register.</param>
        /// <param name="recursive">
        /// Whether to also register all nested properities (in the case of classes entered),
        /// and all cases in the case of enums and value types.
        /// </param>
        void Register(Type type, bool recursive = true);

        /// <summary>
        /// Unregisters a known type from this binder.
        /// </summary>
        /// <param name="type">Type to unregister.</param>
        /// <remarks>Calling this method with a type that is already unregistered is legal but a no-op</remarks>
        void Unregister(Type type);
    }
}
