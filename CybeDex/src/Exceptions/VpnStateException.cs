/*
 * Exception type for a VPN in an unexpected state; the parameterless constructor supplies a
 * default message.
 */
using System;

namespace CybeDex.Exceptions
{
    public class VpnStateException : Exception
    {
        public VpnStateException() : base("VPN in unexpected state.") { }
        public VpnStateException(string message) : base(message) { }
        public VpnStateException(string message, Exception inner) : base(message, inner) { }
    }
}
