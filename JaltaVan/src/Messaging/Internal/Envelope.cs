using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
namespace JaltaVan.Messaging.Internal
{
    /// <summary>
    /// A serializable container used internally to represent the message protocol IPC handles. 
    /// </summary>
    /// <remarks>
    /// This is a system level class, you should never use this directly.
    /// </remarks>
    [Serializable]
    [DataContract]
    internal class Envelope<T> : Message, IEnvelope where T : System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// integer representing the local identifier for this envelope
        /// </summary>
        [DataMember]
        public LocalId? LocalId { get; }
        /// <summary>
        /// the message contained in this envelope
        /// </summary>
        [IgnoreDataMember]
        public object Message { get { return Payload; } }
        /// <summary>
        /// The payload for this envelope
        /// </summary>
        [DataMember]
        public T Payload { get; }
        /// <summary>
        /// The remote idetnfiier for this envelope
        /// </summary>
        [DataMember]
        public RemoteId? RemoteId { get; }
        /// <summary>
        /// The tag associate with this envelope
        /// </summary>
        [DataMember]
        public Tag Tag { get; }
        /// <summary>
        /// The IPCSource of this envelope
        /// </summary>
        [IgnoreDataMember]
        public IpcSource Source { get; }
        /// <summary>
        /// default constructor
        /// </summary>
        public Envelope(T payload, LocalId localId, Tag tag)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            LocalId = localId;
            Payload = payload;
            Tag = tag;
            // Envelopes built here are outgoing; the deserializing constructor marks received ones
            // as Remote.
            Source = IpcSource.Local;
        }
        /// <summary>
        /// Info serializatoin constructor
        /// </summary>
        protected Envelope(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");
            Payload = (T)info.GetValue("Payload", typeof(T));
            if (Payload == null) throw new SerializationException("An Envelope must contain a Payload");
            var tag = TryGet<Tag>(info, "Tag");
            if (tag != null)
            {
                // The sender's Local origin becomes Remote on this side, so Matches lines up with
                // tags this side issued. For example, a tag created remotely and sent here reads
                // as OriginalSource Remote.
                tag.OriginalSource = tag.OriginalSource.Invert();
                tag.Source = IpcSource.Remote;
                Tag = tag;
            }
            Source = IpcSource.Remote;
            var remote = TryGetValue<long>(info, "RemoteId");
            var local = TryGetValue<long>(info, "LocalId");
            // The ids are swapped on receipt: the sender's RemoteId becomes this side's LocalId
            // and the sender's LocalId becomes this side's RemoteId.
            if (remote != null) LocalId = new LocalId(remote.Value);
            if (local != null) RemoteId = new RemoteId(local.Value);
        }
        /// <summary>
        /// serializes this type to the given SerializationInfo instance
        /// </summary>
        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");
            info.AddValue("Payload", Payload);
            // Absent values are left out entirely; the deserializing constructor reads them with
            // TryGet, so missing entries stay null.
            if (Tag != null) info.AddValue("Tag", Tag);
            if (LocalId.HasValue) info.AddValue("LocalId", LocalId.Value.Inner);
            if (RemoteId.HasValue) info.AddValue("RemoteId", RemoteId.Value.Inner);
        }
    }
}
