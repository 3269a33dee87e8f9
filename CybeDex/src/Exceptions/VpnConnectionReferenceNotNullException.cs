/*
 * Exception type for a VPN connection reference that is unexpectedly non-null.
 */
using System;
using System.Runtime.Serialization;

namespace CybeDex.Exceptions
{
    public class VpnConnectionReferenceNotNullException : Exception, ISerializable
    {
        /// <summary>
        /// Without arguments, a fixed default message is used; the other constructors pass the
        /// given message, and inner exception, unchanged to Exception.
        /// </summary>
        public VpnConnectionReferenceNotNullException() : base("VPN Connection reference is not null when null was expected.") { }
        public VpnConnectionReferenceNotNullException(string message) : base(message) { }
        public VpnConnectionReferenceNotNullException(string message, Exception inner) : base(message, inner) { }
    }
}
