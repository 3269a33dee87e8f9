/*
 * Thrown when a VPN connection protocol is null where a value is required. The parameterless
 * constructor supplies a fixed message; the others pass the caller's message and inner exception
 * to the base class.
 */
using System;

namespace CybeDex.Exceptions
{
    public class VPNConnectionProtocolNullException : Exception
    {
        public VPNConnectionProtocolNullException()
            : base("VPN Connection protocol is null when not null was expected.")
        {
        }

        public VPNConnectionProtocolNullException(string message)
            : base(message)
        {
        }

        public VPNConnectionProtocolNullException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
