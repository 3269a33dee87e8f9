/*
 * A state message carrying the UpdateAvailableEventArgs of an available update, serialized under
 * "UpgradeInfo". As a StateMessage, IpcStateManager can keep it and send it again when the other
 * end connects.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using CybeDex;

namespace IPC.Messages.Updates
{
    /// <summary>
    /// Tells the interface that an update is available, and whether it is required.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class UpdateAvailableIpcStateMessage : StateMessage
    {
        [DataMember]
        public UpdateAvailableEventArgs UpgradeInfo { get; }

        public UpdateAvailableIpcStateMessage(UpdateAvailableEventArgs upgradeInfo)
        {
            UpgradeInfo = upgradeInfo;
        }

        #region Serialization

        /// <summary>
        /// A null info throws ArgumentNullException before the read.
        /// </summary>
        private UpdateAvailableIpcStateMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Reads the "UpgradeInfo" key that Serialize writes through AddValueIfNotNull; both
            // sides must use the same key.
            UpgradeInfo = info.GetValueOrNull<UpdateAvailableEventArgs>("UpgradeInfo");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValueIfNotNull("UpgradeInfo", UpgradeInfo);
        }

        #endregion
    }
}
