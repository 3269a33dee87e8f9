/*
 * Declares the kernel32 and user32 calls that Information uses to read version, system and metric
 * data.
 */
using System.Runtime.InteropServices;
using WelleRo.Windows.Enums;
using WelleRo.Windows.Structs;

namespace WelleRo.Windows
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Each overload pair binds one entry point to two structure types, so the marshaler passes
        /// whichever layout the caller supplies.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetVersionEx")]
        public static extern bool GetVersionEx(ref OSVersionInfo osvi);

        [DllImport("kernel32", EntryPoint = "GetVersionEx")]
        public static extern bool GetVersionEx(ref OSVersionInfoEX osvi);

        [DllImport("kernel32.dll", EntryPoint = "GetNativeSystemInfo")]
        public static extern void GetNativeSystemInfo(ref SystemInfo lpSystemInfo);

        [DllImport("kernel32.dll", EntryPoint = "GetNativeSystemInfo")]
        public static extern void GetNativeSystemInfo(ref SystemInfoEX lpSystemInfo);

        [DllImport("kernel32.dll", EntryPoint = "GetSystemInfo")]
        public static extern void GetSystemInfo(ref SystemInfo lpSystemInfo);

        [DllImport("kernel32.dll", EntryPoint = "GetSystemInfo")]
        public static extern void GetSystemInfo(ref SystemInfoEX lpSystemInfo);

        /// <summary>
        /// Information calls this with SM_SERVERR2 and treats a nonzero result as a separate server
        /// release.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        public static extern int GetSystemMetrics(SystemMetric smIndex);
    }
}
