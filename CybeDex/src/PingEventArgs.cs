/*
 * Holds the outcome of one ping. The raw reply is left out of data-contract serialization, but its
 * round-trip time and success flag are kept.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;

namespace CybeDex
{
    [Serializable]
    [DataContract]
    public class PingEventArgs
    {
        public PingEventArgs(PingReply reply)
        {
            Reply = reply;
        }

        public PingEventArgs(PingReply reply, long roundTripTime, bool success)
        {
            Reply = reply;
            RoundTripTime = roundTripTime;
            Success = success;
        }

        /// <summary>
        /// This constructor leaves Reply null, RoundTripTime at zero and Success false.
        /// </summary>
        public PingEventArgs()
        {
        }

        [IgnoreDataMember]
        public PingReply Reply { get; }

        [DataMember]
        public long RoundTripTime { get; private set; }

        [DataMember]
        public bool Success { get; private set; }
    }
}
