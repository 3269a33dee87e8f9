/*
 * Reports a change to the trusted networks as two string lists, one of added names and one of
 * removed names. Each list is copied at construction and may be null independently of the other.
 * Each is written only when non-null and is read back by its property name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;

namespace IPC.Messages.WiFi
{
    [Serializable]
    [DataContract]
    public class PublishTrustedNetworksChangedIpcMessage : Message
    {
        public IReadOnlyList<string> AddedNetworks { get; }
        public IReadOnlyList<string> RemovedNetworks { get; }

        public PublishTrustedNetworksChangedIpcMessage(IEnumerable<string> addedNetworks, IEnumerable<string> removedNetworks)
        {
            AddedNetworks = addedNetworks?.ToList();
            RemovedNetworks = removedNetworks?.ToList();
        }

        #region Serialization

        protected PublishTrustedNetworksChangedIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            AddedNetworks = info.GetValueOrNull<List<string>>(nameof(AddedNetworks));
            RemovedNetworks = info.GetValueOrNull<List<string>>(nameof(RemovedNetworks));
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // The as-cast works because both properties are only ever set to a List<string> or
            // null. A null list leaves its key out, so a receiver can get one list and not the
            // other.
            info.AddValueIfNotNull(nameof(AddedNetworks), AddedNetworks as List<string>);
            info.AddValueIfNotNull(nameof(RemovedNetworks), RemovedNetworks as List<string>);
        }

        #endregion
    }
}
