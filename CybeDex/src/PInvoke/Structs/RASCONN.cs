using CybeDex.PInvoke.Enums;
using System;
using System.Runtime.InteropServices;

namespace CybeDex.PInvoke.Structs
{
    /// <summary>
    /// Pack=4 and CharSet.Auto must match the native layout. A wrong field order or padding shifts
    /// every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto, Pack=4)]
    public struct RASCONN
    {
        /// <summary>
        /// Set this to the marshalled size before the call. The native side checks it to pick a
        /// struct version.
        /// </summary>
        public int dwSize;
        public IntPtr hrasconn;

        /// <summary>
        /// The buffer holds a name of up to RAS_MaxEntryName chars plus its terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
        public string szEntryName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
        public string szDeviceType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
        public string szDeviceName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
        public string szPhonebook;

        public int dwSubEntry;
        public Guid guidEntry;
        public int dwFlags;
        /// <summary>
        /// A LUID, eight bytes; the struct ends here, as it does from Windows Vista on.
        /// </summary>
        public long luid;

        const int RAS_MaxDeviceName = 128;
        const int RAS_MaxDeviceType = 16;
        const int RAS_MaxEntryName = 256;
        const int MAX_PATH = 260;
    }
}
