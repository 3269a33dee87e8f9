/*
 * Flag values that combine with |; RASENTRY stores them as int.
 */
using System;

namespace CybeDex.PInvoke.Enums
{
    [Flags]
    public enum RASFramingProtocol
    {
        Ppp = 1, 
        Slip = 2, 
        Ras = 4
    }
}
