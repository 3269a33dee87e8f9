/*
 * Thrown when the VPN is in a state the caller did not expect. Without arguments it carries a
 * fixed generic message.
 */
using System;

namespace CybeDex.Exceptions
{
    public class VPNStateException : Exception
    {
        public VPNStateException()
            : base("VPN in unexpected state.")
        {
        }

        public VPNStateException(string message)
            : base(message)
        {
        }

        public VPNStateException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
