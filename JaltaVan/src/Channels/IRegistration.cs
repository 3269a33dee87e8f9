using System;
using JaltaVan.Messaging;

namespace JaltaVan.Channels
{
    /// <summary>
    /// A registration remembers a handler and its message type so it can be matched for removal and
    /// carried over to a new communicator.
    /// </summary>
    internal interface IRegistration
    {
        /// <summary>
        ///     The type of message being handled by this registration.
        /// </summary>
        Type MessageType { get; }

        /// <summary>
        ///     Whether this message was matched to this Type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="handler"></param>
        /// <returns></returns>
        bool Matches<T>(Action<T> handler);

        /// <summary>
        ///     Returns whether the assocated action and tag match,
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="handler"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        bool Matches<T>(Action<T, Tag> handler, Tag tag);

        /// <summary>
        ///     Registers this in a new communicator that may not have the match the required tag.
        /// </summary>
        /// <param name="communicator"></param>
        void RegisterWithNewCommunicator(ICommunicator communicator);
    }
}
