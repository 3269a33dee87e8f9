// Stand-in for Catel.Core (not served by any registry): a typed message bus, one per message type,
// delivering synchronously on the sender's thread.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Catel.Messaging
{
    public abstract class MessageBase<TMessage, TData>
        where TMessage : MessageBase<TMessage, TData>, new()
    {
        /// <summary>
        /// The registrations of this message type, in the order made; references are strong, so
        /// recipients unregister themselves.
        /// </summary>
        private static readonly List<Registration> Registrations = new List<Registration>();

        public TData Data { get; private set; }

        /// <summary>
        /// The handler receives the messages sent with an equal tag; a null tag receives only the
        /// messages sent without one.
        /// </summary>
        public static void Register(object recipient, Action<TMessage> handler, object tag = null)
        {
            lock (Registrations)
            {
                Registrations.Add(new Registration(recipient, handler, tag));
            }
        }

        public static void Unregister(object recipient, Action<TMessage> handler, object tag = null)
        {
            lock (Registrations)
            {
                Registrations.RemoveAll(r => ReferenceEquals(r.Recipient, recipient) && r.Handler.Equals(handler) && Equals(r.Tag, tag));
            }
        }

        /// <summary>
        /// A message carrying <paramref name="data"/>, not sent.
        /// </summary>
        public static TMessage With(TData data)
        {
            var message = new TMessage();
            ((MessageBase<TMessage, TData>)message).Data = data;
            return message;
        }

        /// <summary>
        /// Hands a new message carrying <paramref name="data"/> to each handler registered with an
        /// equal tag. A handler's exception reaches the sender.
        /// </summary>
        public static void SendWith(TData data = default(TData), object tag = null)
        {
            // A snapshot: handlers register and unregister while the message is delivered.
            List<Action<TMessage>> handlers;
            lock (Registrations)
            {
                handlers = Registrations.Where(r => Equals(r.Tag, tag)).Select(r => r.Handler).ToList();
            }

            foreach (var handler in handlers)
            {
                handler(With(data));
            }
        }

        private sealed class Registration
        {
            public Registration(object recipient, Action<TMessage> handler, object tag)
            {
                Recipient = recipient;
                Handler = handler;
                Tag = tag;
            }

            public object Recipient { get; }

            public Action<TMessage> Handler { get; }

            public object Tag { get; }
        }
    }
}
