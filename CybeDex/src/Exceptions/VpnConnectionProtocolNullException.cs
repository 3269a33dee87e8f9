/*
 * Exception type for a VPN connection protocol that is null where a value was needed, offering the
 * three usual Exception constructors.
 */
using System;

namespace CybeDex.Exceptions
{
    public class VpnConnectionProtocolNullException : Exception
    {
        public VpnConnectionProtocolNullException() : base("VPN Connection protocol is null when not null was expected.") { }
        public VpnConnectionProtocolNullException(string message) : base(message) { }
        public VpnConnectionProtocolNullException(string message, Exception inner) : base(message, inner) { }
    }
}
