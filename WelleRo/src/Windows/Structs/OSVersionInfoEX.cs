using System;
using System.Runtime.InteropServices;
using WelleRo.Windows.Enums;

namespace WelleRo.Windows.Structs
{
    /// <summary>
    /// The Win32 OSVERSIONINFOEX layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OSVersionInfoEX
    {
        /// <summary>
        /// Must hold Marshal.SizeOf of this struct before the call.
        /// </summary>
        public UInt32 dwOSVersionInfoSize;
        public UInt32 dwMajorVersion;
        public UInt32 dwMinorVersion;
        public UInt32 dwBuildNumber;
        public UInt32 dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public UInt16 wServicePackMajor;
        public UInt16 wServicePackMinor;
        /// <summary>
        /// A WORD and a BYTE in Win32, so SuiteMask must be 16-bit and ProductType 8-bit.
        /// </summary>
        public SuiteMask wSuiteMask;
        public ProductType wProductType;
        public byte wReserved;
    }
}
