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
    }
}
