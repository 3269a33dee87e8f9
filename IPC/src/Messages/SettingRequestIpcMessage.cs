/*
 * A request holding one setting name. Serialize writes it under "Setting", and the protected
 * serialization constructor reads it back with SerializationInfo.GetString.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;

namespace IPC.Messages
{
    /// <summary>
    /// Asks for a setting's value by name; the answer is a <see cref="SettingPublishIpcMessage{T}"/>.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SettingRequestIpcMessage<T> : Message
    {
        [DataMember]
        public string Setting { get; }

        public SettingRequestIpcMessage(string setting)
        {
            this.Setting = setting;
        }

        #region Serialization

        /// <summary>
        /// Protected, so a derived message can chain its serialization constructor here; a null
        /// info throws.
        /// </summary>
        protected SettingRequestIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Reads the same "Setting" key that Serialize writes, so the key must stay the same on
            // both sides.
            this.Setting = info.GetString("Setting");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValue("Setting", this.Setting);
        }

        #endregion
    }
}
