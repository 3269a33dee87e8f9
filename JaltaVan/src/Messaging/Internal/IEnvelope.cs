using System.Runtime.Serialization;

namespace JaltaVan.Messaging.Internal
{
    /// <summary>
    ///     Inteface for the envelope. More or less exists so we can condense all various combinations
    ///     of generic and non-generic versions of Envelope down into a few dynamic calls by using this
    ///     type as a base.
    /// </summary>
    internal interface IEnvelope : ISerializable
    {
        /// <summary>
        ///     Local id of the message. Will be null if deserialized from another process.
        /// </summary>
        LocalId? LocalId { get; }

        /// <summary>
        ///     The message this envelope represents.
        /// </summary>
        object Message { get; }

        /// <summary>
        ///     Remote Id of the message. Will be null until the message has been serialized across a channel.
        /// </summary>
        RemoteId? RemoteId { get; }

        /// <summary>
        ///     Tag that represents an optional identifier to match responses to requests.
        /// </summary>
        Tag Tag { get; }

        /// <summary>
        ///     Source of the message.
        /// </summary>
        IpcSource Source { get; }
    }
}
