/*
 * Event data giving why a service stopped. The parameterless constructor leaves Reason at the
 * enum's default value, and the settable Reason is serialized as a data member.
 */
using CybeDex.Enums;
using System;
using System.Runtime.Serialization;

namespace CybeDex
{
    [DataContract]
    public class ServiceStopEventArgs : EventArgs
    {
        public ServiceStopEventArgs()
        {
        }

        public ServiceStopEventArgs(ServiceStopReason reason)
        {
            Reason = reason;
        }

        [DataMember]
        public ServiceStopReason Reason { get; set; }
    }
}
