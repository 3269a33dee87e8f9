namespace WelleRo.Utilities
{
    /// <summary>
    /// Registry operations, behind an interface so callers can be given others.
    /// </summary>
    public interface IRegistryUtilities
    {
        /// <summary>
        /// Deletes the registry folder of a service (a driver's included) with all its subkeys.
        /// </summary>
        /// <returns>True if the folder is gone afterwards, false otherwise.</returns>
        bool DeleteLocalMachineRegFolder(string name);

        /// <summary>
        /// Whether the current user's key holds a value of that name and type.
        /// </summary>
        bool IsRegValueSet<T>(string key, string name);

        /// <summary>
        /// Writes the value under the current user's key, creating the key where it is missing.
        /// </summary>
        void SetRegKey(string key, string name, object value);

        /// <summary>
        /// Deletes the value from the current user's key; a missing value or key is no error.
        /// </summary>
        void RemoveRegValue(string key, string name);
    }
}
