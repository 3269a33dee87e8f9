using System.Runtime.InteropServices;

namespace CybeDex.rasapi32.Structs
{
    /// <summary>
    /// ras.h's RAS_STATS, filled by RasGetConnectionStatistics; dwConnectDuration is in
    /// milliseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RASSTATS
    {
        public int dwSize;
        public uint dwBytesXmited;
        public uint dwBytesRcved;
        public uint dwFramesXmited;
        public uint dwFramesRcved;
        public uint dwCrcErr;
        public uint dwTimeoutErr;
        public uint dwAlignmentErr;
        public uint dwHardwareOverrunErr;
        public uint dwFramingErr;
        public uint dwBufferOverrunErr;
        public uint dwCompressionRatioIn;
        public uint dwCompressionRatioOut;
        public uint dwBps;
        public uint dwConnectDuration;
    }
}
