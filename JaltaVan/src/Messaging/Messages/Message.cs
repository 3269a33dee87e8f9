/*
 * Base type for serializable messages. The ISerializable entry point checks its argument and hands
 * writing to each subclass's Serialize. Subclasses read fields back with TryGet for reference
 * types or TryGetValue for value types; both return null when an entry is missing or has the wrong
 * type, so a deserializing constructor can continue with partial data.
 */
#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security.Permissions;

#endregion // Using Directives

namespace JaltaVan.Messaging.Messages
{
    /// <summary>
    /// Defines the basic data transfer type used in the system.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class Message : IExtensibleDataObject, ISerializable
    {
        /// <summary>
        /// Gets or sets structure that contains the data that is not part of the serialized DataContract.
        /// </summary>
        /// <value>The extension data.</value>
        public ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// The only serialization hook subclasses implement; it is reached only through
        /// GetObjectData, after info has been checked for null.
        /// </summary>
        protected abstract void Serialize(SerializationInfo info, StreamingContext context);

        /// <inheritdoc />
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            Serialize(info, context);
        }

        private T? Try<T>(SerializationInfo info, Func<SerializationInfo, T> func) where T : struct
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }
            try
            {
                // Only SerializationException and InvalidCastException become null; any other
                // exception propagates.
                return func(info);
            }
            catch (Exception ex) when (ex is SerializationException || ex is InvalidCastException)
            {
                return null;
            }
        }

        internal T TryGet<T>(SerializationInfo info, string name) where T : class
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            try
            {
                // A missing or unconvertible entry gives null through the catch. A value that
                // converts but is not a T gives null through the as cast.
                return info.GetValue(name, typeof(T)) as T;
            }
            catch (Exception ex) when (ex is SerializationException || ex is InvalidCastException)
            {
                return default;
            }
        }

        internal T? TryGetValue<T>(SerializationInfo info, string name) where T : struct
        {
            // The unboxing cast can throw InvalidCastException. Try turns it into null, so a
            // missing or mistyped struct field reads back as null instead of throwing.
            return Try(info, (i) => (T)i.GetValue(name, typeof(T)));
        }
    }
}
