/*
 * Returns ping results, pairing each VpnServerInfo with the PingEventArgs from its ping. The
 * results are copied into a private list at construction and exposed read-only through
 * PingResults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using CybeDex;
using CybeDex.Structs;

namespace IPC.Messages.Servers
{
    [Serializable]
    [DataContract]
    public class PingServersResponseIpcMessage : Message
    {
        [DataMember]
        private readonly List<Tuple<VpnServerInfo, PingEventArgs>> _pingResults;

        [IgnoreDataMember]
        public IReadOnlyList<Tuple<VpnServerInfo, PingEventArgs>> PingResults => _pingResults;
        
        public PingServersResponseIpcMessage(IEnumerable<Tuple<VpnServerInfo, PingEventArgs>> pings)
        {
            // Enumerable.ToList throws ArgumentNullException on a null sequence, so this
            // constructor needs a non-null input, though an empty one is allowed.
            _pingResults = pings.ToList();
        }


        #region Serialization

        protected PingServersResponseIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            _pingResults = info.GetValueOrNull<List<Tuple<VpnServerInfo, PingEventArgs>>>("_pingResults");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            // Written with plain AddValue rather than AddValueIfNotNull, so the key is present
            // even when the list is null.
            info.AddValue("_pingResults", this._pingResults);
        }

        #endregion
    }
}
