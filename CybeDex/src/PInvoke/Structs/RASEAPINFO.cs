/*
 * Pairs a byte count with a pointer to a native EAP data block.
 */
using System;
using System.Runtime.InteropServices;

namespace CybeDex.PInvoke.Structs
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct RASEAPINFO
    {
        public int sizeOfEapData;
        public IntPtr eapData;
    }
}
