/*
 * Mirrors a native adapter record field by field so it can be marshaled from unmanaged memory,
 * with value equality over every field. The MarshalAs sizes fix the inline buffer lengths, so the
 * field order and those sizes set the struct's layout.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace CybeDex.RouteManagement
{
    /// <summary>
    /// a struct to hold adapter info
    /// </summary>
    public struct IP_ADAPTER_INFO
    {
        /// <summary>
        /// Next and CurrentIpAddress are raw pointers; == compares the addresses themselves, not
        /// the data they point to.
        /// </summary>
        public IntPtr Next;
        public Int32 ComboIndex;

        /// <summary>
        /// ByValTStr embeds a fixed character buffer inline, here 256 + 4 = 260 characters, rather
        /// than a pointer to a string.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_NAME_LENGTH + 4)]
        public string AdapterName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_DESCRIPTION_LENGTH + 4)]
        public string AdapterDescription;

        public UInt32 AddressLength;

        /// <summary>
        /// Always an 8-byte inline array; AddressLength tells how many leading bytes are
        /// meaningful.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_ADAPTER_ADDRESS_LENGTH)]
        public Byte[] Address;

        public Int32 Index;
        public UInt32 Type;
        public UInt32 DhcpEnabled;
        public IntPtr CurrentIpAddress;
        public IP_ADDR_STRING IpAddressList;
        public IP_ADDR_STRING GatewayList;
        public IP_ADDR_STRING DhcpServer;
        /// <summary>
        /// With default marshaling a bool field takes four bytes as a Win32 BOOL.
        /// </summary>
        public bool HaveWins;
        public IP_ADDR_STRING PrimaryWinsServer;
        public IP_ADDR_STRING SecondaryWinsServer;
        /// <summary>
        /// Lease times are seconds counted from 1970-01-01; ManagedAdapterInfo converts them that
        /// way.
        /// </summary>
        public Int32 LeaseObtained;
        public Int32 LeaseExpires;

        private const int MAX_ADAPTER_DESCRIPTION_LENGTH = 128;
        private const int MAX_ADAPTER_NAME_LENGTH = 256;
        private const int MAX_ADAPTER_ADDRESS_LENGTH = 8;

        /// <summary>
        /// Address is compared by content through StructuralEqualityComparer, because array ==
        /// would only match the same instance.
        /// </summary>
        public static bool operator ==(IP_ADAPTER_INFO lhs, IP_ADAPTER_INFO rhs)
        {
            return !(lhs.Next != rhs.Next 
                || lhs.ComboIndex != rhs.ComboIndex
                || lhs.AdapterName != rhs.AdapterName
                || lhs.AdapterDescription != rhs.AdapterDescription
                || lhs.AddressLength != rhs.AddressLength
                || !StructuralComparisons.StructuralEqualityComparer.Equals(lhs.Address, rhs.Address)
                || lhs.Index != rhs.Index
                || lhs.Type != rhs.Type
                || lhs.DhcpEnabled != rhs.DhcpEnabled 
                || lhs.CurrentIpAddress != rhs.CurrentIpAddress 
                || !lhs.IpAddressList.Equals(rhs.IpAddressList)
                || !lhs.GatewayList.Equals(rhs.GatewayList)
                || !lhs.DhcpServer.Equals(rhs.DhcpServer)
                || lhs.HaveWins != rhs.HaveWins
                || !lhs.PrimaryWinsServer.Equals(rhs.PrimaryWinsServer)
                || !lhs.SecondaryWinsServer.Equals(rhs.SecondaryWinsServer)
                || lhs.LeaseObtained != rhs.LeaseObtained
                || lhs.LeaseExpires != rhs.LeaseExpires);
        }

        public static bool operator !=(IP_ADAPTER_INFO lhs, IP_ADAPTER_INFO rhs)
        {
            return !(lhs == rhs);
        }
    }
}
