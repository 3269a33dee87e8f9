/*
 * Describes public Wi-Fi protection state: an enabled flag, collection views of untrusted and
 * trusted networks, and settable commands to add or remove trusted networks.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace DrasaVo.ViewModels.Customize.WiFi
{
    public interface IPublicWiFiProtectionViewModel
    {
        ICollectionView AvailableUntrustedNetworks { get; }

        bool IsEnabled { get; }

        ICollectionView TrustedNetworks { get; }

        ICommand AddTrustedNetworkCommand { get; set; }

        ICommand RemoveTrustedNetworkCommand { get; set; }
    }
}
