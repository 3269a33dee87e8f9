/*
 * An empty request message: it holds no data, and its serialization writes and reads nothing, so
 * its type alone carries meaning.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;

namespace IPC.Messages.AutomaticTroubleshooting
{
    [Serializable]
    [DataContract]
    public class ReportRequestIpcMessage : Message
    {
        public ReportRequestIpcMessage()
        {
        }
        #region Serialization

        protected ReportRequestIpcMessage(SerializationInfo info, StreamingContext context)
        {
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
        }

        #endregion
    }
}
