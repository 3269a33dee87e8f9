/*
 * Reads the operating system's version and processor information once, when the class is first
 * used, and caches both in static fields that every property reads. Whether the native or the
 * plain system information call is used depends on the version just read. VersionString builds a
 * readable name from the major and minor version, product type, suite mask and a system metric,
 * then appends the version numbers, the Platform value and any service pack. Platform maps the
 * cached processor architecture code onto the smaller Platform enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using WelleRo.Windows.Enums;
using WelleRo.Windows.Structs;

namespace WelleRo.Windows
{
    /// <summary>
    /// This information class provides static fields and functions that can expose general information about the operating system that is also useful to identify users with.
    /// </summary>
    public static class Information
    {
        /// <summary>
        /// Filled in by the static constructor and never written again, so all reads see the same
        /// snapshot taken at first use.
        /// </summary>
        private static readonly OSVersionInfoEX osVersionInfo = new OSVersionInfoEX();
        private static readonly SystemInfoEX systemInfo = new SystemInfoEX();

        /// <summary>
        /// The readonly fields can be passed by ref here only because this is the static
        /// constructor.
        /// </summary>
        static Information()
        {
            // GetVersionEx reads this size field to tell which structure layout it was given, so
            // it has to be set before the call.
            osVersionInfo.dwOSVersionInfoSize = (UInt32)Marshal.SizeOf(osVersionInfo);
            NativeMethods.GetVersionEx(ref osVersionInfo);
            // Version 5.1 or later (for example 6.1) takes the native call, which reports the real
            // architecture even to a 32-bit process on a 64-bit system; 5.0 falls back to
            // GetSystemInfo.
            if (osVersionInfo.dwMajorVersion > 5 || (osVersionInfo.dwMajorVersion == 5 && osVersionInfo.dwMinorVersion >= 1))
            {
                NativeMethods.GetNativeSystemInfo(ref systemInfo);
            }
            else
            {
                NativeMethods.GetSystemInfo(ref systemInfo);
            }
        }
        
        /// <summary>
        /// Identify the number of "bits" installed on an operating system.  This essentially refers to if the operating system
        /// is a 64-bit base or a 32-bit base.
        /// </summary>
        public static int Bits
        {
            get
            {
                // Taken from the pointer size of the running process: 4 bytes gives 32 and 8 gives
                // 64.
                return 8 * IntPtr.Size;
            }
        }
        
        /// <summary>
        /// Provided for reporting details for analytics and support requests, this returns a string based on the platform's name.
        /// </summary>
        public static string VersionString
        {
            get
            {
                // Example: a 6.1 workstation, build 7601, on AMD64 with service pack 1.0 yields
                // "Windows 7 v6.1 build(7601) X64 Service Pack 1.0". A major version other than 5
                // or 6, or an unlisted minor version, adds no name.
                var list = new List<string> {"Windows"};

                switch (osVersionInfo.dwMajorVersion)
                {
                    case 5:
                        switch (osVersionInfo.dwMinorVersion)
                        {
                            case 0:
                                list.Add("2000");
                                break;
                            case 1:
                                list.Add("XP");
                                break;
                            case 2:
                                // Checks run in order and the first match wins: x64 workstation,
                                // then an SM_SERVERR2 of zero, then a suite mask exactly equal to
                                // VER_SUITE_WH_SERVER, not a flag test, then a nonzero
                                // SM_SERVERR2.
                                if ((osVersionInfo.wProductType == ProductType.VER_NT_WORKSTATION) && (systemInfo.wProcessorArchitecture == ProcessorArchitecture.PROCESSOR_ARCHITECTURE_AMD64))
                                    list.Add("XP Professional x64 Edition");
                                else if (NativeMethods.GetSystemMetrics(SystemMetric.SM_SERVERR2) == 0)
                                    list.Add("Server 2003");
                                else if (osVersionInfo.wSuiteMask == SuiteMask.VER_SUITE_WH_SERVER)
                                    list.Add("Home Server");
                                else if (NativeMethods.GetSystemMetrics(SystemMetric.SM_SERVERR2) != 0)
                                    list.Add("Server 2003 R2");
                                else
                                    list.Add("Unknown");
                                break;
                        }
                        break;
                    case 6:
                        switch (osVersionInfo.dwMinorVersion)
                        {
                            case 0:
                                // A workstation gets the client name; any other product type,
                                // domain controller or server, gets the server name. The same
                                // pattern repeats for minor versions 1 to 3.
                                if (osVersionInfo.wProductType == ProductType.VER_NT_WORKSTATION)
                                    list.Add("Vista");
                                else if (osVersionInfo.wProductType != ProductType.VER_NT_WORKSTATION)
                                    list.Add("Server 2008");
                                else
                                    list.Add("Unknown");
                                break;

                            case 1:
                                if (osVersionInfo.wProductType == ProductType.VER_NT_WORKSTATION)
                                    list.Add("7");
                                else if (osVersionInfo.wProductType != ProductType.VER_NT_WORKSTATION)
                                    list.Add("Server 2008 R2");
                                else
                                    list.Add("Unknown");
                                break;
                            case 2:
                                if (osVersionInfo.wProductType == ProductType.VER_NT_WORKSTATION)
                                    list.Add("8");
                                else if (osVersionInfo.wProductType != ProductType.VER_NT_WORKSTATION)
                                    list.Add("Server 2012");
                                else
                                    list.Add("Unknown");
                                break;

                            case 3:
                                if (osVersionInfo.wProductType == ProductType.VER_NT_WORKSTATION)
                                    list.Add("8.1");
                                else if (osVersionInfo.wProductType != ProductType.VER_NT_WORKSTATION)
                                    list.Add("Server 2012 R2");
                                else
                                    list.Add("Unknown");
                                break;
                        }
                        break;
                }
                list.Add(string.Format("v{0}.{1} build({2})", osVersionInfo.dwMajorVersion, osVersionInfo.dwMinorVersion, osVersionInfo.dwBuildNumber));
                // Adds the enum name, such as X64 or Unknown.
                list.Add(Platform.ToString());
                // A service pack is reported only when its major number is nonzero, so 0.x is left
                // out.
                if (osVersionInfo.wServicePackMajor != 0)
                    list.Add(string.Format("Service Pack {0}.{1}", osVersionInfo.wServicePackMajor, osVersionInfo.wServicePackMinor));
                // Parts are joined with single spaces.
                return string.Join(" ", list);
            }
        }
        
        /// <summary>
        /// Returns the operating system platform architecture as a <see cref="Platform"/> enumeration.
        /// </summary>
        public static Platform Platform
        {
            get
            {
                // IA64 (6), AMD64 (9) and Intel (0) each map to their own value; any other code,
                // including 0xFFFF, gives Unknown.
                switch (systemInfo.wProcessorArchitecture)
                {
                    //when only 64 bit of XP/VISTA/Win2003.
                    case ProcessorArchitecture.PROCESSOR_ARCHITECTURE_IA64:
                        return Platform.IA64;
                    case ProcessorArchitecture.PROCESSOR_ARCHITECTURE_AMD64:
                        return Platform.X64;
                    case ProcessorArchitecture.PROCESSOR_ARCHITECTURE_INTEL:
                        return Platform.X86;
                    default:
                        return Platform.Unknown;
                }
            }
        }
    }
}
