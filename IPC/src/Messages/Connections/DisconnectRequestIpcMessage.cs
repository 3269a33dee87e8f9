/*
 * Carries a FenlatecDisconnectCause, fixed at construction. Serialize writes it under the key
 * "Cause", and the protected serialization constructor reads it back.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.TeltaLix.Enums;
using WelleRo.Utilities;

namespace IPC.Messages.Connections
{
    /// <summary>
    /// Carries a request from the interface to disconnect, with its cause.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DisconnectRequestIpcMessage : Message
    {
        [DataMember]
        public FenlatecDisconnectCause Cause { get; }

        public DisconnectRequestIpcMessage(FenlatecDisconnectCause disconnectCause)
        {
            Cause = disconnectCause;
        }

        #region Serialization

        /// <summary>
        /// Protected, so a derived message can chain its own serialization constructor to this one;
        /// a null info throws.
        /// </summary>
        protected DisconnectRequestIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            Cause = info.GetValueStruct<FenlatecDisconnectCause>("Cause");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Always written, so the constructor above always finds the key it reads.
            info.AddValue("Cause", Cause);
        }

        #endregion
    }
}
