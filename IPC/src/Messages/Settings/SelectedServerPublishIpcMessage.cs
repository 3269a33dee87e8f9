/*
 * Publishes the selected VPN server, possibly null, under the setting name VpnServer, and leaves
 * all serialization to SettingPublishIpcMessage.
 */
using System;
using System.Runtime.Serialization;
using CybeDex.Structs;

namespace IPC.Messages.Settings
{
    [Serializable]
    public class SelectedServerPublishIpcMessage : SettingPublishIpcMessage<VpnServerInfo?>
    {
        public SelectedServerPublishIpcMessage(VpnServerInfo? value) : base("VpnServer", value)
        {
        }

        #region Serialization

        protected SelectedServerPublishIpcMessage(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
