/*
 * Builds the kill switch from weighted WFP filters: weight-1 blocks for every IPv4 and IPv6
 * destination, and weight-10 permits for the loopback network, each server address and, if chosen,
 * the local networks. Enable keeps the distinct server list and hands on to the base class's
 * Enable. The server permits and the LAN permits are kept in separate lists, so
 * OnEnableCalledWhileAlreadyActive and ManageLanTraffic can each remove and rebuild one set alone.
 * _lockObject guards these lists and is also handed to the base class through LockObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Catel.IoC;
using CybeDex.Classes;
using LanneDex;
using QuaveVia.Properties;

namespace QuaveVia.Classes
{
    /// <summary>
    /// While enabled, blocks all outbound traffic but that to the VPN servers' addresses, to the
    /// loopback network and, unless LAN traffic is killed too, to the local networks; the feature
    /// name, GUIDs and lock come from the overrides below.
    /// </summary>
    public class KillSwitchManager : WfpLayerManager, IKillSwitchManager
    {
        #region Private members
        /// <summary>
        /// Static, so all instances serialize on the same lock.
        /// </summary>
        private static readonly object _lockObject = new object();
        private static readonly Guid KillSwitchManagerGuid = new Guid("3C6F0A52-8D1E-4B7A-9F25-61B0E4D7C839");
        private static readonly Guid KillSwitchProviderGuid = new Guid("A94D2E17-5B3C-4F86-8E0A-7D21C6F4B953");
        private static readonly Guid KillSwitchSubLayerGuid = new Guid("5E8B1C94-2A7D-4E63-B0F9-C3D64A18E275");

        /// <summary>
        /// The private and link-local IPv4 networks, as address and mask.
        /// </summary>
        private static readonly string[][] LanNetworks =
        {
            new[] { "10.0.0.0", "255.0.0.0" },
            new[] { "172.16.0.0", "255.240.0.0" },
            new[] { "192.168.0.0", "255.255.0.0" },
            new[] { "169.254.0.0", "255.255.0.0" }
        };

        /// <summary>
        /// Holds distinct entries in the caller's order. Enable compares the new list with it entry
        /// by entry, so the same addresses in another order count as a change and rebuild the
        /// filters.
        /// </summary>
        private List<string> _ipsToAllow = new List<string>();
        /// <summary>
        /// Kept so these permits can be removed later without touching the block and loopback
        /// filters.
        /// </summary>
        private List<WFPFilter> _serverFilters = new List<WFPFilter>();
        private List<WFPFilter> _lanFilters = new List<WFPFilter>();
        #endregion

        #region Protected members
        protected override string FeatureName { get { return "KillSwitch"; } }
        protected override Guid ManagerGuid { get { return KillSwitchManagerGuid; } }
        protected override Guid ProviderGuid { get { return KillSwitchProviderGuid; } }
        protected override Guid SublayerGuid { get { return KillSwitchSubLayerGuid; } }
        protected override object LockObject { get { return _lockObject; } }
        #endregion

        public event EventHandler<KillSwitchStateChangedEventArgs> KillSwitchStateChangedEvent;

        #region Protected Methods
        /// <summary>
        /// Weight 1 blocks every IPv4 and IPv6 destination; the weight-10 permits outrank it.
        /// </summary>
        protected override void AddFilters()
        {
            FilterManager.AddFilter(new WFPDestinationFilter(FilterAction.Block, 1u, null, null, -1, false, false));
            FilterManager.AddIPv6DestinationFilter(FilterAction.Block, 1u, null, 0, -1);
            // openvpn's management interface and the service's own local calls use the loopback.
            FilterManager.AddFilter(new WFPDestinationFilter(FilterAction.Permit, 10u, IPAddress.Loopback, IPAddress.Parse("255.0.0.0"), -1, false, false));
            _serverFilters = PermitServers();
            _lanFilters = new List<WFPFilter>();
            // The setting is read on each call. When it is true no LAN permits are added, and
            // ManageLanTraffic can add them later.
            if (!ServiceLocator.Default.ResolveType<IServiceSettings>().KillLanTrafficEnabled)
            {
                _lanFilters = PermitLan();
            }
            Logger.Log(Log.AlertLevels.Info, $"{FeatureName} active: {_ipsToAllow.Count} server addresses allowed, LAN traffic {(_lanFilters.Count > 0 ? "allowed" : "blocked")}.");
            KillSwitchStateChangedEvent?.Invoke(this, new KillSwitchStateChangedEventArgs { IsActive = true });
        }

        protected override void Cleanup()
        {
            // Only the lists are emptied and the switch is reported off; no filter is removed
            // through FilterManager here. _lanFilters.Count is zero again for ManageLanTraffic.
            _serverFilters.Clear();
            _lanFilters.Clear();
            KillSwitchStateChangedEvent?.Invoke(this, new KillSwitchStateChangedEventArgs { IsActive = false });
        }

        protected override bool CheckEnablePossible()
        {
            // Nothing needs to hold before the kill switch can be enabled.
            return true;
        }

        protected override void OnManagerInitializationFailed()
        {
        }

        /// <summary>
        /// The servers may have changed since the kill switch came on: their permits are made anew.
        /// </summary>
        protected override void OnEnableCalledWhileAlreadyActive()
        {
            // Between these two calls the server addresses match only the block filters.
            FilterManager.RemoveFilters(_serverFilters);
            _serverFilters = PermitServers();
        }
        #endregion

        #region Public Members
        public void Enable(IEnumerable<string> ipsToAllow, bool killSwitchModeChanged = false)
        {
            lock (_lockObject)
            {
                // Duplicates are dropped, so a list a, a, b becomes a, b; a null list throws here,
                // from Distinct.
                var ips = ipsToAllow.Distinct().ToList();
                // Nothing is rebuilt when FilterManager exists, the mode is unchanged and the list
                // equals the last one entry by entry. A mode change always goes on to base.Enable.
                if (FilterManager != null && !killSwitchModeChanged && ips.SequenceEqual(_ipsToAllow))
                {
                    return;
                }
                _ipsToAllow = ips;
                base.Enable();
            }
        }

        public void Disable()
        {
            base.Disable();
        }

        /// <summary>
        /// While the kill switch is active, adds or removes the permits of the local networks.
        /// </summary>
        public void ManageLanTraffic(bool allowLanTraffic)
        {
            lock (_lockObject)
            {
                // With no FilterManager nothing changes; the next AddFilters takes the LAN choice
                // from the setting instead.
                if (FilterManager == null)
                {
                    return;
                }
                // The count checks make repeated calls harmless: allowing twice adds the LAN
                // permits once, and blocking twice removes nothing.
                if (allowLanTraffic && _lanFilters.Count == 0)
                {
                    _lanFilters = PermitLan();
                }
                else if (!allowLanTraffic && _lanFilters.Count > 0)
                {
                    FilterManager.RemoveFilters(_lanFilters);
                    _lanFilters = new List<WFPFilter>();
                }
                // Logged on every call, even when nothing changed.
                Logger.Log(Log.AlertLevels.Info, $"{FeatureName}: LAN traffic {(allowLanTraffic ? "allowed" : "blocked")}.");
            }
        }
        #endregion

        #region Private methods
        private List<WFPFilter> PermitServers()
        {
            var filters = new List<WFPFilter>();
            foreach (var ip in _ipsToAllow)
            {
                // A string that is not an IP address, such as a host name, is logged and gets no
                // permit; the remaining entries are still handled.
                if (!IPAddress.TryParse(ip, out var address))
                {
                    Logger.Log(Log.AlertLevels.Warning, $"{FeatureName}: skipping server address '{ip}'.");
                }
                else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // Prefix 128 permits just this one address. This helper both creates and adds
                    // the filter, while the IPv4 branch adds its filter itself. The IPv6 filter's
                    // constructor passes the weight to native code as a byte, so 10 is kept as is.
                    filters.Add(FilterManager.AddIPv6DestinationFilter(FilterAction.Permit, 10u, address, 128, -1));
                }
                else
                {
                    var filter = new WFPDestinationFilter(FilterAction.Permit, 10u, address, IPAddress.Broadcast, -1, false, false);
                    FilterManager.AddFilter(filter);
                    filters.Add(filter);
                }
            }
            return filters;
        }

        private List<WFPFilter> PermitLan()
        {
            var filters = LanNetworks.Select(network => (WFPFilter)new WFPDestinationFilter(FilterAction.Permit, 10u, IPAddress.Parse(network[0]), IPAddress.Parse(network[1]), -1, false, false)).ToList();
            FilterManager.AddFilters(filters);
            return filters;
        }
        #endregion
    }
}
