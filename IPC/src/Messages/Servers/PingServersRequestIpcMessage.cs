/*
 * Asks for a set of VPN servers to be pinged. The list is copied at construction and exposed
 * read-only through Servers. It must be null or hold at least one entry, and this rule is checked
 * both in the public constructor and after deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using CybeDex.Structs;

namespace IPC.Messages.Servers
{
    [Serializable]
    [DataContract]
    public class PingServersRequestIpcMessage : Message
    {
        [DataMember]
        private readonly List<VpnServerInfo> _servers;

        [IgnoreDataMember]
        public IReadOnlyList<VpnServerInfo> Servers => _servers;

        public PingServersRequestIpcMessage(IEnumerable<VpnServerInfo> servers)
        {
            // Example: an empty list throws ArgumentException here, while null is kept and
            // Serialize then omits the _servers key.
            _servers = servers?.ToList();

            if (this.Servers != null && this.Servers.Count <= 0)
                throw new ArgumentException("servers", "servers must be non-empty or null");
        }


        #region Serialization

        protected PingServersRequestIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            _servers = info.GetValueOrNull<List<VpnServerInfo>>("_servers");
            if (this.Servers != null && this.Servers.Count <= 0)
                throw new SerializationException("Servers must be non-empty or null");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            // Left out when null, and read back on the other side through the OrNull helper.
            info.AddValueIfNotNull("_servers", _servers);
        }

        #endregion
    }
}
