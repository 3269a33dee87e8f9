#region Using Directives

using System;
using System.Runtime.Serialization;

#endregion //  Using Directives

namespace JaltaVan.Messaging.Messages
{
    /// <summary>
    /// Default Pong message returned by DefaultResponseMessageHandler for Pong messages
    ///</summary>
    [Serializable]
    [DataContract]
    public class Pong : Message
    {
        /// <summary>
        /// The singleton instance
        /// </summary>
        [IgnoreDataMember]
        public static readonly Pong Instance = new Pong();

        /// <summary>
        /// Needed alongside the static instance because the serializers and message handlers may
        /// create their own instances.
        /// </summary>
        public Pong()
        {
        }

        /// <summary>
        /// Pong carries no data, so this deserialization constructor reads nothing from info.
        /// </summary>
        protected Pong(SerializationInfo info, StreamingContext context)
        	:base()
        {
        }

        /// <summary>
        /// Nothing is written, so any Pong round-trips as an empty payload.
        /// </summary>
        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
        }
    }
}
