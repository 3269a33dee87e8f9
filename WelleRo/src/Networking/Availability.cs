/*
 * Wraps the framework's adapter queries behind IAvailability so callers can list adapters, drop
 * loopback ones, pick out this product's TAP adapters and ask whether any network is up. A failed
 * adapter query gives null, and null input comes back as null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace WelleRo.Networking {
    /// <summary>
    /// Reads the adapters through System.Net.NetworkInformation.
    /// </summary>
    public class Availability : IAvailability {
        /// <summary>
        /// The description that our own TAP adapters are installed with.
        /// </summary>
        private const string OurTapDescriptionPrefix = "TAP-VelneLor";

        public IEnumerable<NetworkInterface> GetAllNetworkInterfacesOrNull() {
            try {
                return NetworkInterface.GetAllNetworkInterfaces();
            } catch (NetworkInformationException) {
                return null;
            }
        }

        public IEnumerable<NetworkInterface> ExcludeLoopbackInterfaces(IEnumerable<NetworkInterface> networkInterfaces) {
            // The filter is deferred and runs only when enumerated; a null list stays null.
            return networkInterfaces?.Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        public bool NetworkInterfaceIsOurTapDevice(NetworkInterface networkInterface) {
            // Only the start of the description is compared, ignoring case, so "tap-velnelor #2"
            // matches too; a null adapter or description gives false.
            return networkInterface?.Description?.StartsWith(OurTapDescriptionPrefix, StringComparison.OrdinalIgnoreCase) == true;
        }

        public bool GetIsNetworkAvailable() {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
