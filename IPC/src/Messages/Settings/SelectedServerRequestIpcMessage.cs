/*
 * Asks for the VpnServer setting. The name must match the one SelectedServerPublishIpcMessage
 * sends, and the type argument names that publish message.
 */
using System;
using System.Runtime.Serialization;
using CybeDex.Structs;

namespace IPC.Messages.Settings
{
    [Serializable]
    public class SelectedServerRequestIpcMessage : SettingRequestIpcMessage<SelectedServerPublishIpcMessage>
    {
        public SelectedServerRequestIpcMessage() : base("VpnServer")
        {
        }

        #region Serialization

        protected SelectedServerRequestIpcMessage(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
