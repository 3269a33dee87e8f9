using System;
using System.Linq;
using System.Net;

namespace CybeDex.RouteManagement
{
    /// <summary>
    /// a struct to hold managed adapter info
    /// </summary>
    public struct ManagedAdapterInfo
    {
        /// <summary>
        /// Interface type codes matched against Type in TypeString.
        /// </summary>
        private const int MIB_IF_TYPE_ETHERNET = 6;
        private const int MIB_IF_TYPE_TOKENRING = 9;
        private const int MIB_IF_TYPE_FDDI = 15;
        private const int MIB_IF_TYPE_PPP = 23;
        private const int MIB_IF_TYPE_LOOPBACK = 24;
        private const int MIB_IF_TYPE_SLIP = 28;
        private const int IF_TYPE_IEEE80211 = 71;

        /// <summary>
        /// The raw record is kept so that equality also compares it field by field.
        /// </summary>
        public IP_ADAPTER_INFO original;

        /// <summary>
        /// constructor, converts from the generic structure to an instance of this struct
        /// </summary>
        /// <param name="entry">an IP ADAPTER INFO</param>
        public ManagedAdapterInfo(IP_ADAPTER_INFO entry) : this()
        {
            original = entry;

            // TryParse leaves the out value null when the text is not an address, so every
            // converted address property may be null.
            IPAddress DHCPServerAsIPAddress;
            IPAddress.TryParse(entry.DhcpServer.IpAddress.Address, out DHCPServerAsIPAddress);

            IPAddress IPAddressAsIPAddress;
            // Only the head entry of each address list is read.
            IPAddress.TryParse(entry.IpAddressList.IpAddress.Address, out IPAddressAsIPAddress);

            IPAddress SubnetMaskAsIPAddress;
            IPAddress.TryParse(entry.IpAddressList.IpMask.Address, out SubnetMaskAsIPAddress);

            IPAddress DefaultGatewayAsIPAddress;
            IPAddress.TryParse(entry.GatewayList.IpAddress.Address, out DefaultGatewayAsIPAddress);

            IPAddress PrimaryWINSServerAsIPAddress;
            IPAddress.TryParse(entry.PrimaryWinsServer.IpAddress.Address, out PrimaryWINSServerAsIPAddress);

            IPAddress SecondaryWINSServerAsIPAddress;
            IPAddress.TryParse(entry.SecondaryWinsServer.IpAddress.Address, out SecondaryWINSServerAsIPAddress);

            string macAddress = String.Empty;
            // The copy length is the smaller of AddressLength and the buffer length. A null buffer
            // or an oversized AddressLength therefore gives a shorter or empty string rather than
            // an index error.
            int addressLength = (entry.Address == null) ? 0 : entry.Address.Length;
            int byteCount = (entry.AddressLength < addressLength) ? (int)entry.AddressLength : addressLength;
            // All bytes but the last get a trailing dash, so bytes 00 1A 2B 3C 4D 5E give
            // "00-1A-2B-3C-4D-5E".
            if(byteCount > 0)
            {
                for(int i = 0; i < byteCount-1; i++)
                {
                    macAddress += String.Format("{0:X2}-", entry.Address[i]);
                }
                macAddress = String.Format("{0}{1:X2}", macAddress, entry.Address[byteCount-1]);
            }
            Index = entry.Index;
            Type = entry.Type;
            Name = entry.AdapterName;
            Description = entry.AdapterDescription;
            // Only the exact value 1 counts as enabled.
            DHCPEnabled = entry.DhcpEnabled == 1;
            // Without DHCP, the server is null and both lease times are DateTime.MinValue,
            // whatever the record holds.
            DHCPServer = (entry.DhcpEnabled == 1) ? DHCPServerAsIPAddress : null;
            // The 1970 base has unspecified kind, which ToLocalTime treats as UTC. A value of
            // 86400 adds one day to that base before the shift to local time.
            DHCPLeaseObtained = (entry.DhcpEnabled == 1) ? new DateTime(1970, 1, 1).AddSeconds(entry.LeaseObtained).ToLocalTime() : DateTime.MinValue;
            DHCPLeaseExpires = (entry.DhcpEnabled == 1) ? new DateTime(1970, 1, 1).AddSeconds(entry.LeaseExpires).ToLocalTime() : DateTime.MinValue;
            IPAddress = IPAddressAsIPAddress;
            SubnetMask = SubnetMaskAsIPAddress;
            DefaultGateway = DefaultGatewayAsIPAddress;
            MacAddress = macAddress;
            HasWINS = entry.HaveWins;
            // Both WINS servers are null unless HaveWins is set.
            PrimaryWINSServer = (entry.HaveWins) ? PrimaryWINSServerAsIPAddress : null;
            SecondaryWINSServer = (entry.HaveWins) ? SecondaryWINSServerAsIPAddress : null;
        }

        
        /// <summary>
        /// a function to make an IP_ADDR_STRING prettier
        /// </summary>
        /// <param name="source">an IP_ADDR_STRING</param>
        /// <returns>a minimal string</returns>
        private string IP_ADDR_STRING_toStringLong(IP_ADDR_STRING source)
        {
            IPAddress IPAddressAsIPAddress;
            IPAddress.TryParse(source.IpAddress.Address, out IPAddressAsIPAddress);
            IPAddress SubnetMaskAsIPAddress;
            IPAddress.TryParse(source.IpMask.Address, out SubnetMaskAsIPAddress);
            return string.Format("{0} : {1}", IPAddressAsIPAddress, SubnetMaskAsIPAddress);
        }

        /// <summary>
        /// a public getter for the adapter type (type)
        /// </summary>
        public uint Type { get; set; }
        
        /// <summary>
        /// a public getter for the adapter type string(type)
        /// </summary>
        public string TypeString
        {
            // A code with no case returns its decimal number, so 131 gives "131".
            get {
                string s = string.Empty;
                switch (Type)
                {
                    case MIB_IF_TYPE_ETHERNET:
                        s = "Ethernet";
                        break;
                    case MIB_IF_TYPE_FDDI:
                        s = "FDDI";
                        break;
                    case MIB_IF_TYPE_LOOPBACK:
                        s = "Loopback";
                        break;
                    case MIB_IF_TYPE_PPP:
                        s = "PPP";
                        break;
                    case MIB_IF_TYPE_SLIP:
                        s = "Slip";
                        break;
                    case MIB_IF_TYPE_TOKENRING:
                        s = "Token Ring";
                        break;
                    
                    case IF_TYPE_IEEE80211:
                        s = "802.11";
                        break;
                    default:
                        s = Type.ToString();
                        break;
                }
                return s;
            }
        }
        /// <summary>
        /// a public getter for the adapter index (index)
        /// </summary>
        public Int32 Index { get; set; }
        /// <summary>
        /// a public getter for the adapter name (name)
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// a public getter for the adapter description (description)
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// a public getter for whether dhcp is enabled (dhcp_enabled)
        /// </summary>
        public bool DHCPEnabled { get; set; }
        /// <summary>
        /// when the dhcp lease was obtained (time_obtained)
        /// </summary>
        public DateTime DHCPLeaseObtained { get; set; }
        /// <summary>
        /// when dhcp is set to expire (time_expires)
        /// </summary>
        public DateTime DHCPLeaseExpires { get; set; }
        /// <summary>
        /// the ip address of the dhcp server (dhcp_server)
        /// </summary>
        public IPAddress DHCPServer { get; set; }
        /// <summary>
        /// the current ip address (current_ip)
        /// </summary>
        public IPAddress IPAddress { get; set; }
        /// <summary>
        /// the subnet mask of the current adapter (mask)
        /// </summary>
        public IPAddress SubnetMask { get; set; }
        /// <summary>
        /// the default gateway address (gateway)
        /// </summary>
        public IPAddress DefaultGateway { get; set; }
        /// <summary>
        /// the hex representation of the mac address (address)
        /// </summary>
        public string MacAddress { get; set; }
        /// <summary>
        /// checks to see if WINS (name server) has been configured (has_wins)      
        /// </summary>
        public bool HasWINS { get; set; }
        /// <summary>
        /// the ip address of the primary WINS server (wins_primary)
        /// </summary>
        public IPAddress PrimaryWINSServer { get; set; }
        /// <summary>
        /// the ip address of the secondary WINS server (wins_secondary)
        /// </summary>
        public IPAddress SecondaryWINSServer { get; set; }


        /// <summary>
        /// Addresses use object.Equals, so two nulls are equal and separate instances holding the
        /// same address match. The raw record is compared as well, so all of its fields must match
        /// too.
        /// </summary>
        public static bool operator ==(ManagedAdapterInfo lhs, ManagedAdapterInfo rhs)
        {
            return !(lhs.DHCPEnabled != rhs.DHCPEnabled
                || lhs.HasWINS != rhs.HasWINS
                || !object.Equals(lhs.IPAddress, rhs.IPAddress)
                || lhs.Index != rhs.Index
                || lhs.DHCPLeaseExpires != rhs.DHCPLeaseExpires
                || lhs.DHCPLeaseObtained != rhs.DHCPLeaseObtained
                || !object.Equals(lhs.DHCPServer, rhs.DHCPServer)
                || !object.Equals(lhs.DefaultGateway, rhs.DefaultGateway)
                || lhs.Description != rhs.Description
                || lhs.MacAddress != rhs.MacAddress
                || lhs.Name != rhs.Name
                || !object.Equals(lhs.PrimaryWINSServer, rhs.PrimaryWINSServer)
                || !object.Equals(lhs.SecondaryWINSServer, rhs.SecondaryWINSServer)
                || !object.Equals(lhs.SubnetMask, rhs.SubnetMask)
                || lhs.Type != rhs.Type
                || lhs.TypeString != rhs.TypeString
                || lhs.original != rhs.original);
        }

        public static bool operator !=(ManagedAdapterInfo lhs, ManagedAdapterInfo rhs)
        {
            return !(lhs == rhs);
        }
    }
}
