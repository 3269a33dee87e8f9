using System;
using System.Runtime.Serialization;

namespace JaltaVan.Messaging
{
    /// <summary>
    ///     Flag representing over which side of an IPC channel a message was received.
    /// </summary>
    [Serializable]
    [DataContract]
    public enum IpcSource
    {
        /// <summary>
        ///     Placeholder for default bounds/error checking.
        /// </summary>
        [DataMember]
        Unknown,

        /// <summary>
        ///     Message originated from the same process that received it. This may or may not mean the same thread.
        /// </summary>
        [DataMember]
        Local,
        /// <summary>
        ///     Message originated from another process.
        /// </summary>
        [DataMember]
        Remote
    }
}
