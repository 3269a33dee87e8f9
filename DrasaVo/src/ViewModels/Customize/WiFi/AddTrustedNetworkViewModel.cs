/*
 * Reuses the public Wi-Fi protection view model unchanged under its own type.
 */
using Catel.MVVM;

namespace DrasaVo.ViewModels.Customize.WiFi
{
    public class AddTrustedNetworkViewModel : PublicWiFiProtectionViewModel
    {
    }
}
