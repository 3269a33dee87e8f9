/*
 * An immutable reply holding whether the disconnect happened. Serialize writes it under
 * "Disconnected", and the protected serialization constructor reads it back.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;

namespace IPC.Messages.Connections
{
    /// <summary>
    /// Reports whether a requested disconnect took place.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DisconnectResponseIpcMessage : Message
    {
        [DataMember]
        public bool Disconnected { get; }

        /// <summary>
        /// The flag is fixed here and has no setter afterwards.
        /// </summary>
        public DisconnectResponseIpcMessage(bool disconnected)
        {
            Disconnected = disconnected;
        }

        #region Serialization

        /// <summary>
        /// Protected, so a derived message can chain its serialization constructor to this one; a
        /// null info throws.
        /// </summary>
        protected DisconnectResponseIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            Disconnected = info.GetValueStruct<bool>("Disconnected");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Always written, false included, so the read above always has its key.
            info.AddValue("Disconnected", Disconnected);
        }

        #endregion
    }
}
