using System;
using CybeDex.PInvoke.Enums;

namespace CybeDex.Helpers
{
    /// <summary>
    /// A dial-up call that returned an error code.
    /// </summary>
    public class RASErrorException : Exception
    {
        public RASErrorException(RASError error) : base($"RAS error {(int)error} ({error})")
        {
            Error = error;
        }

        public RASError Error { get; }
    }
}
