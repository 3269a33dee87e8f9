/*
 * Exception type for a VPN connection reference that is unexpectedly null.
 */
using System;
using System.Runtime.Serialization;

namespace CybeDex.Exceptions
{
    public class VpnConnectionReferenceNullException : Exception, ISerializable
    {
        /// <summary>
        /// Without arguments, a fixed default message is used; the other constructors pass the
        /// given message, and inner exception, unchanged to Exception.
        /// </summary>
        public VpnConnectionReferenceNullException() : base("VPN Connection reference is null when not null was expected.") { }
        public VpnConnectionReferenceNullException(string message) : base(message) { }
        public VpnConnectionReferenceNullException(string message, Exception inner) : base(message, inner) { }
    }
}
