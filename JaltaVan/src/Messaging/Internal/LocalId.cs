/*
 * Wraps a long from LocalIdCounter.Next; Envelope deserialization rebuilds one from the sender's
 * RemoteId value.
 */
using System;
using System.Runtime.Serialization;
namespace JaltaVan.Messaging.Internal
{
    [Serializable]
    [DataContract]
    internal struct LocalId
    {
        [DataMember]
        public long Inner { get; }
        public LocalId(long inner)
        {
            Inner = inner;
        }
    }
}
