namespace WelleRo.Utilities
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Class containing extension method(s) for the <see cref="SerializationInfo"/> type.
    /// </summary>
    public static class SerializationInfoExtensions
    {
        /// <summary>
        /// Adds the value if <paramref name="value"/> is not null.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="info">The serialization info.</param>
        /// <param name="name">The name of the value.</param>
        /// <param name="value">The value to serialize. If the value is <c>null</c>, the value will not be added to the serialization.</param>
        public static void AddValueIfNotNull<T>(this SerializationInfo info, string name, T value)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // A missing name means the value was null, so readers should use GetValueOrNull for
            // such entries.
            if (value == null)
            {
                return;
            }

            info.AddValue(name, value);
        }

        /// <summary>
        /// Gets the requested value from the serialization info.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="info">The serialization info.</param>
        /// <param name="name">The name of the value.</param>
        /// <returns>The value.</returns>
        public static T GetValue<T>(this SerializationInfo info, string name)
            where T : class
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            object serializationInfoValue = info.GetValue(name, typeof(T));
            T returnValue = serializationInfoValue as T;
            // The value is present but of another type, which is different from a stored null and
            // must not be returned as one.
            if (serializationInfoValue != null && returnValue == null)
            {
                throw new SerializationException(string.Format("The serialized value \"{0}\" is not of the requested type \"{1}\"", name, typeof(T)));
            }

            return returnValue;
        }

        public static T GetValueOrNull<T>(this SerializationInfo info, string name)
            where T : class
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // A name that is absent or has the wrong type yields null instead of an exception, so
            // optional or older fields can be read.
            try
            {
                return info.GetValue(name, typeof(T)) as T;
            }
            catch (Exception ex) when (ex is SerializationException || ex is InvalidCastException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Gets the requested value type from the serialization info.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="info">The serialization info.</param>
        /// <param name="name">The name of the value.</param>
        /// <returns>The value.</returns>
        public static T GetValueStruct<T>(this SerializationInfo info, string name)
            where T : struct
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            return (T)info.GetValue(name, typeof(T));
        }

        /// <summary>
        /// Gets the requested value type, or null when the name is absent or holds no such value.
        /// </summary>
        public static T? GetValueStructOrNull<T>(this SerializationInfo info, string name)
            where T : struct
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            try
            {
                return info.GetValue(name, typeof(T)) as T?;
            }
            catch (Exception ex) when (ex is SerializationException || ex is InvalidCastException || ex is ArgumentNullException)
            {
                return null;
            }
        }
    }
}
