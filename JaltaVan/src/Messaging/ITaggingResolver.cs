using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JaltaVan.Messaging
{
    /// <summary>
    /// A tagging resolver is a class that takes an opaque object, and attempts to resolve it into its proper
    /// registered handlers, as well as takes into account tags that may have been assigned to messages.
    /// </summary>
    public interface ITaggingResolver : IResolver
    {
        /// <summary>
        /// Registers a handler to an action of a given type (and tag) to be resolved on incoming messages.
        /// </summary>
        /// <typeparam name="TMessage">Type of the message to resolve</typeparam>
        /// <param name="handler">The action to take when a message of TMessage is resolved</param>
        /// <param name="tag">Token to be matched against when a message is resolved.</param>
        void Register<TMessage>(Action<TMessage, Tag> handler, Tag tag)
            where TMessage : ISerializable;

        /// <summary>
        /// Given an object, determines each registered action that is interested in that object,
        /// and then returns the list of those actions. Does not execute these actions.
        /// </summary>
        /// <param name="item">Object to resolve.</param>
        /// <param name="tag">Object's tag, that the handler must match.</param>
        /// <returns>List of actions that are interested in this item.</returns>
        IList<Action<object, Tag>> Resolve(object item, Tag tag);

        /// <summary>
        /// Given a generic type and tag argument, queries all handlers and returns
        /// those handlers that match the given type and tag.
        /// </summary>
        /// <typeparam name="TMessage">Message type to search for.</typeparam>
        /// <param name="tag">The message tag to associate with the message type.</param>
        /// <returns>A substring of the currently registered actions. None of the actions are executed.</returns>
        IList<Action<TMessage, Tag>> Resolve<TMessage>(Tag tag)
            where TMessage : ISerializable;

        /// <summary>
        /// Removes an action to be taken for a given type of message.
        /// </summary>
        /// <typeparam name="TMessage">Type of the message to remove the action for.</typeparam>
        /// <param name="handler">The original action that was used as a handler for TMessage.</param>
        /// <param name="tag">The message tag to associate with the message type.</param>
        void Unregister<TMessage>(Action<TMessage, Tag> handler, Tag tag)
            where TMessage : ISerializable;
    }
}
