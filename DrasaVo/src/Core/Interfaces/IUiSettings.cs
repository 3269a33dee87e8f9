using DrasaVo.Enums.Servers;

namespace DrasaVo.Core.Interfaces
{
    /// <summary>
    /// The settings that the UI keeps for the user (user.config), saved by <see cref="Save"/>.
    /// </summary>
    public interface IUiSettings : WelleRo.Settings.Interfaces.ISettings
    {
        bool ISShowWalkerScreen { get; set; }

        string LastLoggedInUsername { get; set; }

        /// <summary>
        /// The FQDNs of the favourite servers, separated by ';'.
        /// </summary>
        string Favorites { get; set; }

        ServerSort ServerScreenSort { get; set; }

        string TotalBytesReceivedBeforeConnect { get; set; }

        string TotalBytesSentBeforeConnect { get; set; }

        void Save();
    }
}
