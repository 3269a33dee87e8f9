using System;

namespace QuaveVia
{
    /// <summary>
    /// Downloads the installer of the running version, so the user interface can reinstall it.
    /// </summary>
    public interface IReinstallHelper
    {
        /// <summary>
        /// Gives the path of the downloaded installer.
        /// </summary>
        event EventHandler<string> InstallerDownloaded;

        void DownloadCurrentVersionForReinstall();
    }
}
