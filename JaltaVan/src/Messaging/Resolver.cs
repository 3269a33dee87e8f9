using System;
using System.Collections.Generic;
using System.Linq;

using JaltaVan.Messaging.Internal;
namespace JaltaVan.Messaging
{
    /// <summary>
    /// Keeps track of message handlers by matching on their supported message type.
    /// </summary>
    public class Resolver : ITaggingResolver, IResolver
    {
        /// <summary>
        /// Returns a snapshot taken under the lock, so callers can enumerate it while other threads
        /// register or unregister.
        /// </summary>
        public IList<Type> RegisteredTypes { get { lock (_registrations) return _registrations.Keys.ToList(); } }
        private readonly IDictionary<Type, ISet<Registration>> _registrations = new Dictionary<Type, ISet<Registration>>();
        /// <summary>
        /// Registers an <see cref="Action{T}"/> callback for a given type, in a thread safe manner
        /// </summary>
        public void Register<TMessage>(Action<TMessage> handler) where TMessage : System.Runtime.Serialization.ISerializable
        {
            if (handler == null) throw new ArgumentNullException("handler");
            AddRegistration(new Registration<TMessage>(handler));
        }
        /// <summary>
        /// Finds all registered action callbacks for a given input and wraps this into a defered <see cref="Action"/> callback
        /// </summary>
        public IList<Action> Resolve(object item)
        {
            // Resolves with no tag, so only untagged registrations qualify. Each handler is
            // wrapped with the item captured, and runs later when the returned action is invoked.
            return Resolve(item, null).Select(h => new Action(() => h(item, null))).ToList();
        }
        /// <summary>
        /// Finds all registered <see cref="Action{T}"/> callbacks matching a given input type.
        /// </summary>
        /// <remarks>Takes into account inheritance!</remarks>
        public IList<Action<TMessage>> Resolve<TMessage>() where TMessage : System.Runtime.Serialization.ISerializable
        {
            lock (_registrations)
            {
                var matches = GetMatches<TMessage>(_registrations);
                // Only plain Action registrations have Handler set. Tagged ones are skipped here
                // because their Handler is null.
                return matches?.Where(r => r?.Handler != null).Select(r => r.Handler).ToList() ?? new List<Action<TMessage>>();
            }
        }
        /// <summary>
        /// Unregisters a given handler
        /// </summary>
        public void Unregister<TMessage>(Action<TMessage> handler) where TMessage : System.Runtime.Serialization.ISerializable
        {
            lock (_registrations)
            {
                if (!_registrations.TryGetValue(typeof(TMessage), out var regs)) return;
                var matches = GetMatches<TMessage>(_registrations);
                // The matches are copied to a list before removal because GetMatches enumerates
                // the same set that is being modified.
                matches?.Where(r => r?.HandlerMatches(handler) == true).ToList().ForEach(r => regs.Remove(r));
            }
        }
        /// <summary>
        /// Registers a tagged <see cref="Action{T}"/>, that is, a callback that will be invoked for responses
        /// to a given tagged message.
        /// </summary>
        public void Register<TMessage>(Action<TMessage, Tag> handler, Tag tag) where TMessage : System.Runtime.Serialization.ISerializable
        {
            if (handler == null) throw new ArgumentNullException("handler");
            AddRegistration(new Registration<TMessage>(handler, tag));
        }
        /// <summary>
        /// Resolves a potentially tagged message up to zero or more Action handles
        /// </summary>
        public IList<Action<object, Tag>> Resolve(object item, Tag tag)
        {
            if (item == null) throw new ArgumentNullException("item");
            var type = item.GetType();
            lock (_registrations)
            {
                // Lookup uses the exact runtime type, so a handler registered for a base type is
                // not returned here for a derived message.
                if (_registrations.ContainsKey(type))
                {
                    return _registrations[type]
                        .Where(r => r != null)
                        .Where(r => ShouldTag(r, tag))
                        .Select(r => r.BaseHandler)
                        .ToList();
                }
                return new List<Action<object, Tag>>();
            }
        }
        /// <summary>
        /// Resolves a potentially tagged message up to zero or more <see cref="Action{T1,T2}"/> callbacks
        /// </summary>
        public IList<Action<TMessage, Tag>> Resolve<TMessage>(Tag tag) where TMessage : System.Runtime.Serialization.ISerializable
        {
            lock (_registrations)
            {
                var matches = GetMatches<TMessage>(_registrations, tag);
                return matches?.Where(r => r?.TaggedHandler != null).Where(r => ShouldTag(r, tag)).Select(r => r.TaggedHandler).ToList() ?? new List<Action<TMessage, Tag>>();
            }
        }
        /// <summary>
        /// Unreigsters a tagged callback
        /// </summary>
        public void Unregister<TMessage>(Action<TMessage, Tag> handler, Tag tag) where TMessage : System.Runtime.Serialization.ISerializable
        {
            lock (_registrations)
            {
                if (!_registrations.TryGetValue(typeof(TMessage), out var regs)) return;
                var matches = GetMatches<TMessage>(_registrations, tag);
                matches?.Where(r => r?.HandlerMatches(handler) == true).ToList().ForEach(r => regs.Remove(r));
            }
        }
        /// <summary>
        /// Adds this registration to the tracking set
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        private void AddRegistration(Registration registration)
        {
            if (registration == null) throw new ArgumentNullException("registration");
            var type = registration.MessageType;
            lock (_registrations)
            {
                if (_registrations.ContainsKey(type))
                {
                    // The set is a HashSet keyed on registration objects, and each Register call
                    // creates a new object, so the same delegate registered twice is kept twice.
                    _registrations[type].Add(registration);
                }
                else
                {
                    _registrations.Add(type, new HashSet<Registration>() { registration });
                }
            }
        }
        /// <summary>
        /// Filters a dictionary to regsiatrtion thasts match a given type (and tag) for tagging. 
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        private IEnumerable<Registration<TMessage>> GetMatches<TMessage>(IDictionary<Type, ISet<Registration>> regs, Tag tag = null) where TMessage : System.Runtime.Serialization.ISerializable
        {
            if (regs == null) throw new ArgumentNullException("regs");
            var type = typeof(TMessage);
            if (regs.ContainsKey(type))
            {
                return regs[type]
                    .Select(r => r as Registration<TMessage>)
                    .Where(r => ShouldTag(r, tag));
            }
            // Returns null rather than an empty sequence when the type is unknown; callers guard
            // this with ?. and ??.
            return null;
        }
        /// <summary>
        /// Checks a registration to see if it is applicable for a given tag.
        /// </summary>
        /// <remarks>
        /// Registrations are applicable if the given tag resolution results in a match. 
        /// 
        /// If there if no tag assigned for a given message, then the registration must be in the first chain
        /// </remarks>
        private bool ShouldTag(Registration reg, Tag with)
        {
            if (reg == null) return false;
            var match = TagsMatch(reg.Tag, with);
            // With no tag supplied, only untagged registrations match. A matching tag always
            // qualifies.
            if (with == null || match) return match;
            // An untagged registration also receives tagged messages, but only when the message
            // starts a new chain. Replies go only to the tagged handler waiting for them.
            return (reg.Tag == null) && with.IsFirstInChain;
        }
        /// <summary>
        /// checks two tags to see if they represent the same message chain
        /// </summary>
        private bool TagsMatch(Tag a, Tag b)
        {
            if (a == null || b == null)
            {
                // With either side null, the two match only when both are null.
                return object.Equals(a, b);
            }
            return a.Matches(b);
        }
    }
}
