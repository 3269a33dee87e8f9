using System;
using System.Runtime.InteropServices;
using WelleRo.Windows.Enums;

namespace WelleRo.Windows.Structs
{
    /// <summary>
    /// The Win32 SYSTEM_INFO layout with its first union read as the processor architecture.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemInfoEX
    {
        public ProcessorArchitecture wProcessorArchitecture;
        public UInt16 wReserved;
        public UInt32 dwPageSize;
        public IntPtr lpMinimumApplicationAddress;
        public IntPtr lpMaximumApplicationAddress;
        public UIntPtr dwActiveProcessorMask;
        public UInt32 dwNumberOfProcessors;
        public UInt32 dwProcessorType;
        public UInt32 dwAllocationGranularity;
        public UInt16 wProcessorLevel;
        public UInt16 wProcessorRevision;
    }
}
