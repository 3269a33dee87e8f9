/*
 * Serves both as a request to refresh the server list and as the reply carrying the result. The
 * bool constructor builds the request, with ForceUpdate set and no servers. The list constructors
 * build a reply that marks UpdateSucceeded true and copies the servers. The static Request is the
 * non-forced request. All three values travel through Serialize and the deserialization
 * constructor.
 */
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using CybeDex.Interfaces;
using CybeDex.Structs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace IPC.Messages.Servers
{
    [Serializable]
    [DataContract]
    public class UpdateServerListIpcMessage : Message
    {
        public UpdateServerListIpcMessage(bool forceUpdate = false)
        {
            this.ForceUpdate = forceUpdate;
            this.UpdatedServers = null;
            this.UpdateSucceeded = false;
        }

        public UpdateServerListIpcMessage(IEnumerable<VpnServerInfo> updatedServers)
        {
            this.UpdatedServers = updatedServers?.ToList();
            // Set to true whenever this constructor runs, even if updatedServers is null, while
            // ForceUpdate keeps its default of false.
            this.UpdateSucceeded = true;
        }

        public UpdateServerListIpcMessage(IEnumerable<IVpnServer> updatedServers)
            : this(updatedServers?.Select(s => new VpnServerInfo(s))) { }

        [DataMember]
        public bool ForceUpdate { get; }

        [DataMember]
        public List<VpnServerInfo> UpdatedServers { get; }

        [DataMember]
        public bool UpdateSucceeded { get; }

        [IgnoreDataMember]
        public static UpdateServerListIpcMessage Request = new UpdateServerListIpcMessage();


        #region Serialization

        protected UpdateServerListIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            this.UpdatedServers = info.GetValueOrNull<List<VpnServerInfo>>("UpdatedServers");
            this.UpdateSucceeded = info.GetBoolean("UpdateSucceeded");
            this.ForceUpdate = info.GetBoolean("ForceUpdate");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            info.AddValueIfNotNull("UpdatedServers", this.UpdatedServers);
            info.AddValue("UpdateSucceeded", this.UpdateSucceeded);
            info.AddValue("ForceUpdate", this.ForceUpdate);
        }

        #endregion
    }
}
