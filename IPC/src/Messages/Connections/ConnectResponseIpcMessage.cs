/*
 * Carries the outcome of one connection attempt across the IPC channel. The outcome is either a
 * ConnectionError or a ConnectionInfo, tagged with ConnectionId so the receiver can match it to
 * its attempt. Each public constructor fixes the outcome. Succeeded is not among the keys
 * Serialize writes, so the deserialization constructor rebuilds it from which keys arrived.
 */
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using CybeDex;
using CybeDex.Structs;
using System;
using System.Runtime.Serialization;

namespace IPC.Messages.Connections
{
    [Serializable]
    [DataContract]
    public class ConnectResponseIpcMessage : Message
    {
        [DataMember]
        public ConnectionError Error { get; }
        [DataMember]
        public ConnectionInfo? Info { get; }
        [IgnoreDataMember]
        public bool Succeeded { get; }

        // ID annotation for enumerating connection attempts.
        [DataMember]
        public int ConnectionId { get; }

        public ConnectResponseIpcMessage(ConnectionError error, int connectionId)
        {
            // The error form leaves Info null, so Serialize writes no Info key and the reader sees
            // a failure.
            this.Succeeded = false;
            this.Error = error;
            this.ConnectionId = connectionId;
        }

        public ConnectResponseIpcMessage(ConnectionInfo info, int connectionId)
        {
            this.Succeeded = true;
            this.Info = info;
            this.ConnectionId = connectionId;
        }


        #region Serialization

        protected ConnectResponseIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            // Always ensure ConnectionId is read from serialization
            this.ConnectionId = info.GetInt32("ConnectionId");

            this.Error = info.GetValueOrNull<ConnectionError>("Error");

            // If no error, get connection info.
            if (this.Error == null)
            {
                this.Info = info.GetValueStructOrNull<ConnectionInfo>("Info");
                // Succeeded is true only when no Error came back and an Info did arrive. A message
                // with neither key reads back as a failure with both left null.
                this.Succeeded = this.Info != null;
            }
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            // Always include ConnectionId
            info.AddValue("ConnectionId", this.ConnectionId);

            info.AddValueIfNotNull("Error", this.Error);
            info.AddValueIfNotNull("Info", this.Info);
        }

        #endregion
    }
}
