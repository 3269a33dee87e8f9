using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
namespace JaltaVan.Messaging
{
    /// <summary>
    /// A unique(ish) identifier that allows callers to differentiate responses
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class Tag : Message
    {
        /// <summary>
        /// The unique ID
        /// </summary>
        [DataMember]
        public long Id { get; }
        /// <summary>
        /// Whether this tag starts a new message chain
        /// </summary>
        [DataMember]
        public bool IsFirstInChain { get; }
        /// <summary>
        /// The source that created this Tag.
        /// </summary>
        [DataMember]
        internal IpcSource OriginalSource { get; set; }
        /// <summary>
        /// The source that received and sent this tag on.
        /// </summary>
        [DataMember]
        internal IpcSource Source { get; set; }

        /// <summary>
        /// constructor
        /// </summary>
        internal Tag(long id, bool isFirstInChain)
        {
            Id = id;
            IsFirstInChain = isFirstInChain;
        }
        /// <summary>
        /// SerializationInfo constructor
        /// </summary>
        private Tag(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");
            IsFirstInChain = info.GetBoolean("IsFirstInChain");
            Id = info.GetInt64("Id");
            // A tag serialized without a source reads back as the enum's default value rather than
            // failing.
            OriginalSource = TryGetValue<IpcSource>(info, "OriginalSource").GetValueOrDefault();
            Source = TryGetValue<IpcSource>(info, "Source").GetValueOrDefault();
        }
        /// <summary>
        /// serializes this instance to the given SerializationInfo
        /// </summary>
        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");
            info.AddValue("IsFirstInChain", IsFirstInChain);
            info.AddValue("Id", Id);
            info.AddValue("OriginalSource", OriginalSource);
            info.AddValue("Source", Source);
        }
        /// <summary>
        /// Checks this instance to see if it would result in a logical match (the same event)
        /// </summary>
        internal bool Matches(Tag other)
        {
            if (other == null) return false;
            // Two tags match only when both the id and the originating side agree, so equal
            // counter values issued on the local and remote sides stay apart.
            return (Id == other.Id) && (OriginalSource == other.OriginalSource);
        }
    }
}
