/*
 * Holds the status of one RAS connection: its state, error code, device type and name, and phone
 * number. It uses 4-byte packing and Unicode strings to match the native layout.
 */
using CybeDex.PInvoke.Enums;
using System.Runtime.InteropServices;

namespace CybeDex.PInvoke.Structs
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    public struct RASCONNSTATUS
    {
        public int dwSize;
        public RASCONNSTATE rasconnstate;
        public int dwError;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
        public string szDeviceType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
        public string szDeviceName;

        /// <summary>
        /// 129 chars: 128 usable plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        public string szPhoneNumber;

        const int RAS_MaxDeviceName = 128;
        const int RAS_MaxDeviceType = 16;
    }
}
