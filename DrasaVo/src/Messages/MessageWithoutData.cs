using Catel.Messaging;

namespace DrasaVo.Messages
{
    /// <summary>
    /// A message that only announces an event and carries no data.
    /// </summary>
    public abstract class MessageWithoutData<TMessage> : MessageBase<TMessage, object>
        where TMessage : MessageWithoutData<TMessage>, new()
    {
        /// <summary>
        /// Sends the message; fits an <see cref="System.Action"/> event.
        /// </summary>
        public static void Send()
        {
            SendWith(null);
        }
    }
}
