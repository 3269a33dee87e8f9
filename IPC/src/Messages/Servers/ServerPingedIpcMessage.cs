/*
 * Reports the ping result for a single VPN server, pairing the server with its PingEventArgs. Both
 * values are set once in the constructor, and they are written and read under the keys PingResult
 * and Server.
 */
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using CybeDex;
using CybeDex.Structs;
using System;
using System.Runtime.Serialization;

namespace IPC.Messages.Servers
{
    [Serializable]
    [DataContract]
    public class ServerPingedIpcMessage : Message
    {
        public ServerPingedIpcMessage(VpnServerInfo server, PingEventArgs pingResult)
        {
            Server = server;
            PingResult = pingResult;
        }

        [DataMember]
        public PingEventArgs PingResult { get; }

        [DataMember]
        public VpnServerInfo Server { get;  }


        #region Serialization

        protected ServerPingedIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            this.PingResult = info.GetValue<PingEventArgs>("PingResult");
            // VpnServerInfo is read with the struct variant of the helper. Neither value is
            // treated as optional here, since Serialize writes both with plain AddValue.
            this.Server = info.GetValueStruct<VpnServerInfo>("Server");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            info.AddValue("PingResult", this.PingResult);
            info.AddValue("Server", this.Server);
        }

        #endregion
    }
}
