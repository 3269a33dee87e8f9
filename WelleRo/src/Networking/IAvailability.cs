using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace WelleRo.Networking {
    /// <summary>
    /// Reads the machine's adapters and whether any network is up.
    /// </summary>
    public interface IAvailability {
        IEnumerable<NetworkInterface> GetAllNetworkInterfacesOrNull();

        IEnumerable<NetworkInterface> ExcludeLoopbackInterfaces(IEnumerable<NetworkInterface> networkInterfaces);

        bool NetworkInterfaceIsOurTapDevice(NetworkInterface networkInterface);

        bool GetIsNetworkAvailable();
    }
}
