using System;
using System.Runtime.InteropServices;

namespace WelleRo.Windows.Structs
{
    /// <summary>
    /// The Win32 OSVERSIONINFO layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OSVersionInfo
    {
        /// <summary>
        /// Must hold Marshal.SizeOf of this struct before the call; Windows uses it to tell the
        /// layout.
        /// </summary>
        public UInt32 dwOSVersionInfoSize;
        public UInt32 dwMajorVersion;
        public UInt32 dwMinorVersion;
        public UInt32 dwBuildNumber;
        public UInt32 dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
    }
}
