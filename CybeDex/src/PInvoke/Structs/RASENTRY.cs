/*
 * Describes one RAS phonebook entry in native field order. It covers dialing options and numbers,
 * fixed IPv4 addresses for the link, DNS and WINS, protocol and framing choices, and device and
 * X.25 settings. It also holds redial and idle behavior, the VPN strategy and further option
 * words. Marshaling copies fields in declaration order, so inserting, reordering or resizing a
 * field shifts every later field. Enum-typed choices are stored as plain ints, which keeps each of
 * those slots at four bytes.
 */
using CybeDex.PInvoke.Enums;
using CybeDex.RouteManagement;
using System;
using System.Runtime.InteropServices;

namespace CybeDex.PInvoke.Structs
{
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
    public struct RASENTRY
    {
        /// <summary>
        /// Must equal Marshal.SizeOf(typeof(RASENTRY)) when the struct is passed to RAS; the size
        /// tells the API which struct version it received.
        /// </summary>
        public int dwSize;
        public uint dwfOptions;
        public int dwCountryID;
        public int dwCountryCode;

        /// <summary>
        /// RAS_MaxAreaCode + 1 gives 11 chars: ten digits plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxAreaCode + 1)]
        public string szAreaCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPhoneNumber + 1)]
        public string szLocalPhoneNumber;

        public int dwAlternateOffset;
        public RASIPAddr ipaddr;
        public RASIPAddr ipaddrDns;
        public RASIPAddr ipaddrDnsAlt;
        public RASIPAddr ipaddrWins;
        public RASIPAddr ipaddrWinsAlt;
       
        public int dwFrameSize;
        /// <summary>
        /// Holds RASNetworkProtocol flags cast to int; for example, Ip | Ipv6 gives 4 + 8 = 12.
        /// </summary>
        public int dwfNetProtocols;
        /// <summary>
        /// Holds a RASFramingProtocol value cast to int; for example, Ppp is 1.
        /// </summary>
        public int dwFramingProtocol;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
        public string szScript;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
        public string szAutodialDll;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
        public string szAutodialFunc;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
        public string szDeviceType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
        public string szDeviceName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPadType + 1)]
        public string szX25PadType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxX25Address + 1)]
        public string szX25Address;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxX25Facilities + 1)]
        public string szX25Facilities;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxX25UserData + 1)]
        public string szX25UserData;

        public int dwChannels;
        public int dwReserved1;
        public int dwReserved2;
        public int dwSubEntries;
        public int dwDialMode;
        public int dwDialExtraPercent;
        public int dwDialExtraSampleSeconds;
        public int dwHangUpExtraPercent;
        public int dwHangUpExtraSampleSeconds;
        public int dwIdleDisconnectSeconds;
        public int dwType;
        public int dwEncryptionType;
        public int dwCustomAuthKey;
        public Guid guidId;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
        public string szCustomDialDll;

        /// <summary>
        /// Holds a RASVpnStrategy value cast to int; for example, IkeV2First is 8.
        /// </summary>
        public int dwVpnStrategy;
        public int dwfOptions2;
        public int dwfOptions3;

        /// <summary>
        /// Native buffer is 256 chars.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DNS_MAX_NAME_BUFFER_LENGTH)]
        public string szDnsSuffix;

        public int dwTcpWindowSize;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
        public string szPrerequisitePbk;

        /// <summary>
        /// 257 chars, the same entry-name size as RASDIALPARAMS.szEntryName.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
        public string szPrerequisiteEntry;

        public int dwRedialCount;

        public int dwRedialPause;

        const int RAS_MaxPhoneNumber = 128;
        const int RAS_MaxPadType = 32;
        const int RAS_MaxX25Address = 200;
        const int RAS_MaxX25Facilities = 200;
        const int RAS_MaxX25UserData = 200;
        const int RAS_MaxDeviceType = 16;
        const int RAS_MaxDeviceName = 128;
        const int RAS_MaxEntryName = 256;
        const int RAS_MaxAreaCode = 10;
        const int MAX_PATH = 260;
        const int DNS_MAX_NAME_BUFFER_LENGTH = 256; 
    }
}
