using System;

namespace CybeDex.PInvoke.Enums
{
    /// <summary>
    /// The RASEO_ flags of RASENTRY.dwfOptions that the phonebook entry sets.
    /// </summary>
    [Flags]
    public enum RASEntryOptions : uint
    {
        SpecificNameServers = 0x00000004,
        RequireEAP = 0x00020000
    }
}
