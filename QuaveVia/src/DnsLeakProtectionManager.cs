/*
 * Builds Windows Filtering Platform rules that confine DNS traffic to the tunnel's own resolvers.
 * A low-weight block on port 53 covers all destinations, then higher-weight permits are added for
 * each DNS server of the interfaces that match the selected protocol. Enable records that protocol
 * under the class's static lock and then hands over to the base manager, which gets the feature
 * name, GUIDs and lock through the overridden properties. The protocol stays set from the last
 * Enable, since Disable does not touch it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Catel.IoC;
using CybeDex;
using CybeDex.Enums;
using LanneDex;

namespace QuaveVia
{
    /// <summary>
    /// While enabled, blocks DNS (port 53) to every destination but the DNS servers of the tunnel's
    /// network interface, which the protocol names: the RAS connection for IKEv2, the WireGuard
    /// tunnel for WireGuard, the TAP adapters for the OpenVPN protocols.
    /// </summary>
    class DnsLeakProtectionManager : WfpLayerManager, IDnsLeakProtectionManager
    {
        const int DnsPort = 53;
        /// <summary>
        /// Static, so every instance shares it. LockObject hands it to the base class and Enable
        /// locks it too; Monitor locks are reentrant, so the base can take it again on the same
        /// thread.
        /// </summary>
        static readonly object _lockObject = new object();
        static readonly System.Guid _managerGuid = new System.Guid("7B2E4D61-0C9A-4F38-A5D7-E81F3B62C4A0");
        static readonly System.Guid _providerGuid = new System.Guid("D3A85F20-6E14-4B9C-8F7D-25C0A9E1B674");
        static readonly System.Guid _sublayerGuid = new System.Guid("1F6C9B38-A4E2-4D75-9C01-B8E7D25F3A96");

        /// <summary>
        /// Read by IsTunnelInterface and by the log line; set only by Enable and left unchanged by
        /// Disable.
        /// </summary>
        Protocol _protocol;

        protected override string FeatureName { get { return "DnsLeakProtection"; } }
        protected override System.Guid ManagerGuid { get { return _managerGuid; } }
        protected override System.Guid ProviderGuid { get { return _providerGuid; } }
        protected override System.Guid SublayerGuid { get { return _sublayerGuid; } }
        protected override object LockObject { get { return _lockObject; } }

        #region Filter setup and teardown

        /// <summary>
        /// Weight 1 blocks DNS to every IPv4 and IPv6 destination; the weight-10 permits of the
        /// tunnel's DNS servers outrank it.
        /// </summary>
        protected override void AddFilters()
        {
            FilterManager.AddFilter(new WFPDestinationFilter(FilterAction.Block, 1u, null, null, DnsPort, false, false));
            FilterManager.AddIPv6DestinationFilter(FilterAction.Block, 1u, null, 0, DnsPort);

            // Interfaces are read once here, so a DNS server the tunnel gets after this call has
            // no permit. With no matching interface the list is empty and all DNS stays blocked.
            var config = ServiceLocator.Default.ResolveType<IVpnAppConfigEntries>();
            var tunnelDnsServers = NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => IsTunnelInterface(networkInterface, config))
                .SelectMany(networkInterface => networkInterface.GetIPProperties().DnsAddresses)
                .Distinct().ToList();
            // Distinct above compares addresses by value, so a server shared by two tunnel
            // interfaces gets a single permit. The IPv6 permit's prefix length of 128 matches that
            // one address only.
            foreach (var dnsServer in tunnelDnsServers)
            {
                if (dnsServer.AddressFamily == AddressFamily.InterNetworkV6)
                    FilterManager.AddIPv6DestinationFilter(FilterAction.Permit, 10u, dnsServer, 128, DnsPort);
                else
                    FilterManager.AddFilter(new WFPDestinationFilter(FilterAction.Permit, 10u, dnsServer, IPAddress.Broadcast, DnsPort, false, false));
            }
            Logger.Log(Log.AlertLevels.Info, $"{FeatureName} active for {_protocol}: DNS allowed only to {string.Join(", ", tunnelDnsServers)}.");
        }

        bool IsTunnelInterface(NetworkInterface networkInterface, IVpnAppConfigEntries config)
        {
            // IKEv2 and WireGuard match the interface name exactly and case-sensitively. Every
            // other protocol, NotSet included, matches TAP adapters by a case-insensitive
            // description prefix, so several adapters can qualify.
            switch (_protocol)
            {
                case Protocol.IKEv2:
                    return networkInterface.Name == config.RasConnectionName;
                case Protocol.WireGuard:
                    return networkInterface.Name == config.WireGuardServiceName;
                default:
                    return networkInterface.Description.StartsWith(config.TapDescriptionPrefix, StringComparison.OrdinalIgnoreCase);
            }
        }

        protected override void Cleanup() { }

        #endregion

        #region Abstract class implementation

        protected override bool CheckEnablePossible()
        {
            return true;
        }

        protected override void OnManagerInitializationFailed()
        {
        }

        protected override void OnEnableCalledWhileAlreadyActive()
        {
        }

        #endregion

        #region Open API

        public void Enable(Protocol protocol)
        {
            lock (_lockObject)
            {
                // The protocol is stored inside the lock, so a concurrent Enable cannot change it
                // between this assignment and the base enable.
                _protocol = protocol;
                base.Enable();
            }
        }

        public void Disable()
        {
            base.Disable();
        }
        #endregion
    }
}
