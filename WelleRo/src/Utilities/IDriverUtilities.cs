namespace WelleRo.Utilities
{
    /// <summary>
    /// Contract for finding installed network drivers and installing the Wintun driver used by the
    /// tunnel.
    /// </summary>
    public interface IDriverUtilities
    {
        /// <summary>
        /// Given a name, checks to see if that driver is installed. Matches by substring, so abcdef should match abc.
        /// </summary>
        /// <param name="name">The driver name to look for.</param>
        /// <returns>True, if installed, false otherwise.</returns>
        bool CheckDriverIsInstalled(string name);

        /// <summary>
        /// Checks to see if the driver for WireGuard matches the one that is packaged.
        /// </summary>
        /// <returns>True, if installed, false otherwise.</returns>
        bool CheckDriverForWireGuardIsInstalled();

        /// <summary>
        /// Installs Wintun from the application located at appPath.
        /// </summary>
        void InstallWintun(string appPath);
    }
}
