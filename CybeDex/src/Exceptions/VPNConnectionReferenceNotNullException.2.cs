/*
 * Thrown when a VPN connection reference is already set where none should be. The parameterless
 * constructor supplies a fixed message; the other constructors pass the caller's message, and
 * optionally an inner exception, straight to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace CybeDex.Exceptions
{
    public class VPNConnectionReferenceNotNullException : Exception, ISerializable
    {
        public VPNConnectionReferenceNotNullException()
            : base("VPN Connection reference is not null when null was expected.")
        {
        }

        public VPNConnectionReferenceNotNullException(string message)
            : base(message)
        {
        }

        public VPNConnectionReferenceNotNullException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
