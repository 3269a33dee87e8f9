/*
 * Declares an initializable service that holds read-only lists of available and trusted network
 * SSIDs. Its Try methods refresh or edit those lists and return a bool for success.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DrasaVo.Core.Services
{
    public interface IPublicWiFiProtectionService : IInitializable
    {
        IReadOnlyCollection<string> AvailableNetworks { get; }

        IReadOnlyCollection<string> TrustedNetworks { get; }

        Task<bool> TryRefreshAvailableNetworks();

        Task<bool> TryRefreshTrustedNetworks();

        Task<bool> TryAddTrustedNetwork(string ssid);

        Task<bool> TryRemoveTrustedNetwork(string ssid);
    }
}
