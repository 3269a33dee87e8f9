/*
 * Wraps a long that Envelope deserialization fills from the sender's LocalId value, swapping local
 * and remote.
 */
using System;
using System.Runtime.Serialization;
namespace JaltaVan.Messaging.Internal
{
    [Serializable]
    [DataContract]
    internal struct RemoteId
    {
        [DataMember]
        public long Inner { get; }
        public RemoteId(long inner)
        {
            Inner = inner;
        }
    }
}
