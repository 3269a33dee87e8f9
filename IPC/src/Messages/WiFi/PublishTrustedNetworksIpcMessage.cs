/*
 * Publishes the trusted network names as a read-only list of strings. As the static Request built
 * by the private constructor, it instead stands for a message with no list. The public constructor
 * copies its input, and Networks is serialized under its own name.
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
    public class PublishTrustedNetworksIpcMessage : Message
    {
        [IgnoreDataMember]
        public static PublishTrustedNetworksIpcMessage Request { get; } = new PublishTrustedNetworksIpcMessage();

        [DataMember]
        public IReadOnlyList<string> Networks { get; }

        private PublishTrustedNetworksIpcMessage()
        {
        }

        public PublishTrustedNetworksIpcMessage(IEnumerable<string> availableNetworks)
        {
            Networks = availableNetworks?.ToList();
        }

        #region Serialization

        protected PublishTrustedNetworksIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            Networks = info.GetValueOrNull<List<string>>(nameof(Networks));
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // The cast to List<string> holds because every constructor assigns a List<string> or
            // null, and a null list leaves the key out.
            info.AddValueIfNotNull(nameof(Networks), Networks as List<string>);
        }

        #endregion
    }
}
