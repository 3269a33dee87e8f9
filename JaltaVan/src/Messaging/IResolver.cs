using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JaltaVan.Messaging
{
    /// <summary>
    /// A resolver is a class that takes an opaque object, and attempts to resolve it into its proper
    /// registered handlers. 
    /// </summary>
    public interface IResolver
    {
        /// <summary>
        /// Returns a list of know types.
        /// </summary>
        IList<Type> RegisteredTypes { get; } 

        /// <summary>
        /// Registers a handler to an action of a given type to be resolved on incoming messages.
        /// </summary>
        /// <typeparam name="TMessage">Type of the message to resolve</typeparam>
        /// <param name="handler">The action to take when a message of TMessage is resolved</param>
        void Register<TMessage>(Action<TMessage> handler)
            where TMessage : ISerializable;

        /// <summary>
        /// Given an object, determines each registered action that is interested in that object,
        /// and then returns the list of those actions. Does not execute these actions.
        /// </summary>
        /// <param name="item">Object to resolve.</param>
        /// <returns>List of actions that are interested in this item.</returns>
        IList<Action> Resolve(object item);

        /// <summary>
        /// Given a generic type, queries all handlers and returns
        /// those handlers that match given type.
        /// </summary>
        /// <typeparam name="TMessage">Message type to search for.</typeparam>
        /// <returns>A substring of the currently registered actions. None of the actions are executed.</returns>
        IList<Action<TMessage>> Resolve<TMessage>()
            where TMessage : ISerializable;

        /// <summary>
        /// Removes an action to be taken for a given type of message.
        /// </summary>
        /// <typeparam name="TMessage">Type of the message to remove the action for</typeparam>
        /// <param name="handler">The original action that was used as a handler for TMessage</param>
        void Unregister<TMessage>(Action<TMessage> handler)
            where TMessage : ISerializable;
    }
}
