/*
 * An empty response message with no fields; both serialization members do nothing, so the receiver
 * learns only that a message of this type arrived.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;

namespace IPC.Messages.AutomaticTroubleshooting
{
    [Serializable]
    [DataContract]
    public class ReportResponseIpcMessage : Message
    {
        public ReportResponseIpcMessage()
        {
        }
        #region Serialization

        protected ReportResponseIpcMessage(SerializationInfo info, StreamingContext context)
        {
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
        }

        #endregion
    }
}
