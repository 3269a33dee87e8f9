using System.ComponentModel;

namespace DrasaVo.Core.Services
{
    /// <summary>
    /// The update that the service announced; <see cref="IsUpdateAvailable"/> raises
    /// <see cref="INotifyPropertyChanged.PropertyChanged"/>.
    /// </summary>
    public interface IUpdateService : IInitializable, INotifyPropertyChanged
    {
        bool IsUpdateAvailable { get; }

        bool IsForceUpdateRequired { get; set; }

        bool IsOSSupported { get; set; }

        /// <summary>
        /// Runs the downloaded installer, if there is one.
        /// </summary>
        void InstallUpdate();
    }
}
