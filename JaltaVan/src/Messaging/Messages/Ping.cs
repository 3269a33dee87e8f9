#region Using Directives

using System;
using System.Runtime.Serialization;

#endregion //  Using Directives

namespace JaltaVan.Messaging.Messages
{
    /// <summary>
    /// Default Ping message returned by DefaultResponseMessageHandler for Ping messages
    ///</summary>
    [Serializable]
    [DataContract]
    public class Ping : Message
    {
        /// <summary>
        /// The singleton instance
        /// </summary>
        [IgnoreDataMember]
        public static readonly Ping Instance = new Ping();

        /// <summary>
        /// Needed alongside the static instance because the serializers and message handlers may
        /// create their own instances.
        /// </summary>
        public Ping()
        {
        }

        /// <summary>
        /// Ping carries no data, so this deserialization constructor reads nothing from info.
        /// </summary>
        protected Ping(SerializationInfo info, StreamingContext context)
        :base()
        {
        }

        /// <summary>
        /// Nothing is written, so any Ping round-trips as an empty payload.
        /// </summary>
        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
        }
    }
}
