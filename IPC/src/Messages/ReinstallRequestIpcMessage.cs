using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;

namespace IPC.Messages
{
    /// <summary>
    /// Asks the service to download the current version's installer for a reinstall; it carries no
    /// fields.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class ReinstallRequestIpcMessage : Message
    {
        public ReinstallRequestIpcMessage()
        {
        }

        #region Serialization

        private ReinstallRequestIpcMessage(SerializationInfo info, StreamingContext context)
        {
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
        }

        #endregion
    }
}
