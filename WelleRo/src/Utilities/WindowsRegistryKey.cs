namespace WelleRo.Utilities
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// An in-memory set of named values. Names are stored lower-cased, so lookups ignore case.
    /// </summary>
    public class WindowsRegistryKey : IWindowsRegistryKey
    {
        private Dictionary<string, object> _valueDictionary;

        public WindowsRegistryKey()
        {
            this._valueDictionary = new Dictionary<string, object>();
        }

        /// <summary>
        /// Gets or sets a selected name in the value names.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the count of subkeys.
        /// </summary>
        public int SubKeyCount { get; set; }

        /// <summary>
        /// Gets or sets the count of values.
        /// </summary>
        public int ValueCount { get; set; }

        /// <summary>
        /// Finds the first value whose value name equals or includes the given find string value.
        /// </summary>
        /// <param name="stringToMatch">A string to match on value names.</param>
        /// <returns>The first value match.</returns>
        public object FindValue(string stringToMatch)
        {
            // An exact name match is preferred. Only when none exists is a substring match tried.
            var key = this.GetValueNames().FirstOrDefault(x => x.ToLower().Equals(stringToMatch.ToLower()));
            if (string.IsNullOrWhiteSpace(key))
            {
                // When several names contain the string, dictionary order decides which one wins,
                // so the result is not fixed.
                key = this.GetValueNames().FirstOrDefault(x => x.ToLower().Contains(stringToMatch.ToLower()));
            }

            if (!string.IsNullOrWhiteSpace(key))
            {
                // GetValue lower-cases the name again, so keys from GetValueNames are found.
                return this.GetValue(key);
            }

            return null;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The selected value.</returns>
        public object GetValue(string name)
        {
            // The name is lower-cased to match the keys that SetValue writes.
            var newName = name.ToLower();
            if (this._valueDictionary.ContainsKey(newName))
            {
                return this._valueDictionary[newName];
            }

            return null;
        }

        /// <summary>
        /// Sets the value at the given name in the value names.
        /// </summary>
        /// <param name="name">The name in the value names.</param>
        /// <param name="value">The value.</param>
        public void SetValue(string name, object value)
        {
            // Blank names are dropped without an error, so they can never be read back.
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Names that differ only in case overwrite each other.
                this._valueDictionary[name.ToLower()] = value;
            }
        }

        /// <summary>
        /// Gets all the value name names.
        /// </summary>
        /// <returns>An array of value name names.</returns>
        public string[] GetValueNames()
        {
            // The keys are returned in their lower-cased form, not as they were first given.
            return this._valueDictionary.Keys.ToArray();
        }
    }
}
