/*
 * Holds the parameters for dialing one phonebook entry: entry name, phone and callback numbers,
 * user name, password, domain, subentry and callback ID. Each string buffer is its maximum length
 * plus one char for the terminator.
 */
using System;
using System.Runtime.InteropServices;

namespace CybeDex.PInvoke.Structs
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct RASDIALPARAMS
    {
        /// <summary>
        /// Set this to Marshal.SizeOf(typeof(RASDIALPARAMS)) before the call; RAS checks the size
        /// to tell which struct layout it got.
        /// </summary>
        public int dwSize;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256 + 1)]
        public string szEntryName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPhoneNumber + 1)]
        public string szPhoneNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxCallbackNumber + 1)]
        public string szCallbackNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = UNLEN + 1)]
        public string szUserName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = PWLEN + 1)]
        public string szPassword;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DNLEN + 1)]
        public string szDomain;

        public uint dwSubEntry;
        /// <summary>
        /// This is pointer-sized, so the struct size differs between 32- and 64-bit processes.
        /// </summary>
        public IntPtr dwCallbackId;
 
        const int RAS_MaxPhoneNumber = 128; 
        const int RAS_MaxCallbackNumber = 128;

        const int DNLEN = 15;
        const int PWLEN = 256;
        const int UNLEN = 256;
    }
}
