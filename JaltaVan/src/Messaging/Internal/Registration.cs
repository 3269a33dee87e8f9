using System;
namespace JaltaVan.Messaging.Internal
{
    /// <summary>
    /// Base class for the different types of registration.
    /// </summary>
    internal abstract class Registration
    {
        /// <summary>
        /// The untyped handler for the registration.
        /// </summary>
        public abstract Action<object, Tag> BaseHandler { get; }
        /// <summary>
        /// The <see cref="Type"/> of the message this registration supports.
        /// </summary>
        public Type MessageType { get; }
        /// <summary>
        /// If not null, this is the tag registered for this. If null, this is applicable for all messages of this type.
        /// </summary>
        public Tag Tag { get; }
        /// <summary>
        /// Determines if a given handler instance matches the callback contained in this registration
        /// </summary>
        public abstract bool HandlerMatches(object handler);
        /// <summary>
        /// private constructor.
        /// </summary>
        private Registration() { }
        /// <summary>
        /// constructor
        /// </summary>
        protected Registration(Type messageType, Tag tag = null)
        {
            // A null tag means the registration applies to all messages of this type; see
            // ShouldTag in Resolver.
            MessageType = messageType ?? throw new ArgumentNullException("messageType");
            Tag = tag;
        }
    }
    /// <summary>
    /// A concrete registration instance, implemented for a given type of message
    /// </summary>
    internal class Registration<TMessage> : Registration where TMessage : System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// The generic, untyped handler wrapper (for the general wildcard use)
        /// </summary>
        public override Action<object, Tag> BaseHandler { get; }
        /// <summary>
        /// The typed handler instance, if registered, for a type and tag match.
        /// </summary>
        public Action<TMessage> Handler { get; }
        /// <summary>
        /// The typed, tagged handler instance, if registered, for the given type and tag match
        /// </summary>
        public Action<TMessage, Tag> TaggedHandler { get; }
        /// <summary>
        /// Constructor
        /// </summary>
        public Registration(Action<TMessage> handler)
            : base(typeof(TMessage))
        {
            if (handler == null) throw new ArgumentNullException("handler");
            BaseHandler = WrapHandler(handler);
            Handler = handler;
            // Exactly one of Handler or TaggedHandler is set; Resolver uses the null one to tell
            // the two kinds apart.
            TaggedHandler = null;
        }
        /// <summary>
        /// Constructor with tagging.
        /// </summary>
        public Registration(Action<TMessage, Tag> handler, Tag tag)
            : base(typeof(TMessage), tag)
        {
            if (handler == null) throw new ArgumentNullException("handler");
            BaseHandler = WrapHandler(handler);
            Handler = null;
            TaggedHandler = handler;
        }
        /// <summary>
        /// Checks the given handle to see if it matches the contained handle.
        /// </summary>
        /// <remarks>
        /// This results true if either of the registered handlers are equal.
        /// </remarks>
        public override bool HandlerMatches(object handler)
        {
            // A null handler compares true only against a registration whose TaggedHandler is
            // null, meaning a plain untyped-Action registration.
            if (handler == null) return object.Equals(handler, TaggedHandler);
            // Delegate equality is value-based, so an equal delegate built elsewhere over the same
            // target and method also matches.
            return object.Equals(handler, Handler) || object.Equals(handler, TaggedHandler);
        }
        /// <summary>
        /// Wraps a handler to corece the untyped input to a typed input
        /// </summary>
        private Action<object, Tag> WrapHandler(Action<TMessage> handler)
        {
            return (o, _) =>
            {
                // The check runs before the cast so that a wrong item type throws
                // InvalidOperationException instead of InvalidCastException. A null item also
                // fails the is check.
                if (o is TMessage)
                {
                    var message = (TMessage)o;
                    handler(message);
                    return;
                }
                // The expected type is printed as the literal text "TMessage", not as the actual
                // type name.
                throw new InvalidOperationException("Invalid input type for Registration" +
                                                    string.Format(": expected {0}; found {1}", "TMessage", o?.GetType()));
            };
        }
        /// <summary>
        /// Wraps a handler to corece the untyped input to a typed input
        /// </summary>
        private Action<object, Tag> WrapHandler(Action<TMessage, Tag> handler)
        {
            return (o, t) =>
            {
                if (o is TMessage)
                {
                    var message = (TMessage)o;
                    handler(message, t);
                    return;
                }
                throw new InvalidOperationException("Invalid input type for Registration:" +
                                                    string.Format("expected {0}; found {1}", "TMessage", o?.GetType()));
            };
        }
    }
}
