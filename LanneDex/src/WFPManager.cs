using System;
using System.Collections.Generic;
using System.Net;

using NativeLanneDex;

namespace LanneDex
{
    /// <summary>
    /// The native manager's life and its filters: install and uninstall the engine (session,
    /// provider and sublayer), add and remove filters.
    /// </summary>
    public partial class WFPManager
    {
        public unsafe WFPManager(string sessionName, string providerName, string subLayerName, Guid sessionGuid, Guid providerGuid, Guid subLayerGuid)
        {
            _managedFilters = new List<WFPFilter>();

            _GUID session, provider, subLayer;
            *(Guid*)&session = sessionGuid;
            *(Guid*)&provider = providerGuid;
            *(Guid*)&subLayer = subLayerGuid;

            fixed (char* pSession = sessionName, pProvider = providerName, pSubLayer = subLayerName)
            {
                _pCWFPManager = Module1.CreateManager((CWFPManager*)Module1.@new(196u), pSession, pProvider, pSubLayer, session, provider, subLayer);
            }
        }

        public unsafe void InstallEngine()
        {
            Module1.InstallEngine(_pCWFPManager);
            _bEnginedInstalled = true;
        }

        /// <summary>
        /// Removes every filter with the sublayer and provider, and disposes the managed filters.
        /// </summary>
        public unsafe void UninstallEngine()
        {
            Module1.UninstallEngine(_pCWFPManager);
            _bEnginedInstalled = false;

            foreach (WFPFilter filter in _managedFilters)
            {
                filter.Dispose();
            }
            _managedFilters.Clear();
        }

        /// <returns>The native status, zero on success</returns>
        public unsafe int AddFilter(WFPFilter filter)
        {
            int result = (int)Module1.AddFilter(_pCWFPManager, filter.WFPFilterWrapperPointer);
            _managedFilters.Add(filter);
            return result;
        }

        /// <summary>
        /// The filter stays in the managed list, which Cleanup enumerates while it removes.
        /// </summary>
        /// <returns>The native status, zero on success</returns>
        public unsafe int RemoveFilter(WFPFilter filter)
        {
            return (int)Module1.RemoveFilter(_pCWFPManager, filter.WFPFilterWrapperPointer);
        }

        /// <summary>
        /// A null address with prefix length 0 matches every IPv6 destination; port -1 any port.
        /// </summary>
        public WFPFilter AddIPv6DestinationFilter(FilterAction action, uint weight, IPAddress destinationIPAddress, byte destinationPrefixLength, int destinationPort)
        {
            WFPFilter filter = new WFPIPv6DestinationFilter(action, weight, destinationIPAddress, destinationPrefixLength, destinationPort);
            AddFilter(filter);
            return filter;
        }

        /// <summary>
        /// Lets the application's traffic bypass the tunnel through the local IP address.
        /// </summary>
        public List<WFPFilter> AddBypassFilter(uint weight, string applicationPath, string applicationDisplayName, IPAddress localIPAddress)
        {
            List<WFPFilter> filters = new List<WFPFilter> { new WFPPerAppBypassFilter(weight, applicationPath, applicationDisplayName, localIPAddress) };
            AddFilters(filters);
            return filters;
        }
    }

    public partial class WFPIPv6DestinationFilter
    {
        public unsafe WFPIPv6DestinationFilter(FilterAction action, uint weight, IPAddress destinationIPAddress, byte destinationPrefixLength, int destinationPort)
        {
            Action = action;
            Weight = weight;
            DestinationIPAddress = destinationIPAddress;
            DestinationPrefixLength = destinationPrefixLength;
            DestinationPort = destinationPort;

            byte[] address = destinationIPAddress != null ? destinationIPAddress.GetAddressBytes() : new byte[16];
            fixed (byte* pAddress = address)
            {
                _pCWFPFilter = Module1.CreateIPv6DestinationFilter((CWFPFilter*)Module1.@new(872u), Action == FilterAction.Allow ? 4098u : 4097u, (byte)Weight, pAddress, DestinationPrefixLength, (short)DestinationPort);
            }
        }
    }

    public partial class WFPPerAppBypassFilter
    {
        public unsafe WFPPerAppBypassFilter(uint weight, string applicationPath, string displayName, IPAddress localIPAddress)
        {
            Action = FilterAction.Allow;
            Weight = weight;
            _applicationPath = applicationPath;
            _displayName = displayName;
            _localIPAddress = localIPAddress;

            uint localAddress = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(localIPAddress.GetAddressBytes(), 0));
            fixed (char* pApplicationPath = applicationPath, pDisplayName = displayName)
            {
                _pCWFPFilter = Module1.CreateBypassFilter((CWFPFilter*)Module1.@new(872u), 4098u, (byte)Weight, pApplicationPath, pDisplayName, localAddress);
            }
        }
    }
}
