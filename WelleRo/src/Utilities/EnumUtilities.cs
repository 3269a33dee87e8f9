namespace WelleRo.Utilities
{
    using System;
    using System.ComponentModel;
    using System.Linq;

    /// <summary>
    /// Class containing method(s) to map enum values to and from their <see cref="DescriptionAttribute"/> text.
    /// </summary>
    public static class EnumUtilities
    {
        /// <summary>
        /// Gets the description of the value, or its name when it has none.
        /// </summary>
        public static string GetEnumDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault();
            return attribute?.Description ?? value.ToString();
        }

        /// <summary>
        /// Gets the value whose description, or else whose name, equals the text.
        /// </summary>
        /// <exception cref="ArgumentException">No value of <typeparamref name="T"/> matches.</exception>
        public static T GetValueFromDescription<T>(string description)
            where T : struct
        {
            foreach (T value in Enum.GetValues(typeof(T)))
            {
                if (string.Equals(((Enum)(object)value).GetEnumDescription(), description))
                {
                    return value;
                }
            }

            if (description != null && Enum.IsDefined(typeof(T), description))
            {
                return (T)Enum.Parse(typeof(T), description);
            }

            throw new ArgumentException($"No {typeof(T).Name} has the description \"{description}\"", nameof(description));
        }

        /// <summary>
        /// Like <see cref="GetValueFromDescription{T}(string)"/>, but gives the default value when nothing matches.
        /// </summary>
        public static T GetValueFromDescriptionOrDefault<T>(this string description, T defaultValue)
            where T : struct
        {
            try
            {
                return GetValueFromDescription<T>(description);
            }
            catch (ArgumentException)
            {
                return defaultValue;
            }
        }
    }
}
