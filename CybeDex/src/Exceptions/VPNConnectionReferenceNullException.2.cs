/*
 * Thrown when a VPN connection reference is null where one is required. The parameterless
 * constructor supplies a fixed message; the other constructors pass the caller's message, and
 * optionally an inner exception, straight to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace CybeDex.Exceptions
{
    public class VPNConnectionReferenceNullException : Exception, ISerializable
    {
        public VPNConnectionReferenceNullException()
            : base("VPN Connection reference is null when not null was expected.")
        {
        }

        public VPNConnectionReferenceNullException(string message)
            : base(message)
        {
        }

        public VPNConnectionReferenceNullException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
