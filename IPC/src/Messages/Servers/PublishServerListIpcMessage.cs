/*
 * Publishes a list of VPN servers. As the static Request instance built by the private
 * constructor, it instead stands for a message with no list. Servers is a copy of the input, and
 * the list travels under the key Servers in both Serialize and the deserialization constructor.
 */
using JaltaVan.Messaging.Messages;
using CybeDex;
using CybeDex.Structs;
using WelleRo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace IPC.Messages.Servers
{
    [Serializable]
    [DataContract]
    public class PublishServerListIpcMessage : Message
    {
        [IgnoreDataMember]
        public static PublishServerListIpcMessage Request = new PublishServerListIpcMessage();

        private PublishServerListIpcMessage() 
        {
            this.Servers = null;
        }

        public PublishServerListIpcMessage(IEnumerable<VpnServerInfo> servers)
        {
            // A null sequence stays null, which makes the message look like Request, while an
            // empty sequence gives an empty list.
            this.Servers = servers?.ToList();
        }

        [DataMember]
        public List<VpnServerInfo> Servers { get; }


        #region Serialization

        protected PublishServerListIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            this.Servers = info.GetValueOrNull<List<VpnServerInfo>>("Servers");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            info.AddValueIfNotNull("Servers", this.Servers);
        }

        #endregion
    }
}
