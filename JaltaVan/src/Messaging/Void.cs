using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;

namespace JaltaVan.Messaging
{
    /// <summary>
    /// A serializable return void class
    /// </summary>
    [Serializable]
    [DataContract]
    public class Void : Message
    {
        /// <summary>
        /// Singleton instance of the void
        /// </summary>
        [IgnoreDataMember]
        public static readonly Void Instance = new Void();

        /// <summary>
        /// default constructor
        /// </summary>
        public Void() { }

        /// <summary>
        /// Deserializing constructor
        /// </summary>
        protected Void(SerializationInfo info, StreamingContext context) { }

        /// <summary>
        /// Default serializtion implementation for this message
        /// </summary>
        protected override void Serialize(SerializationInfo info, StreamingContext context) { }
    }
}
