/*
 * Reports a system alert and whether its update succeeded. The shared static Request instance is
 * built by the private constructor with a default SystemAlertInfo and UpdateSucceeded set to
 * false, giving a ready-made message with no alert; the public constructor carries a real result.
 * Serialization writes the alert and the flag under two keys that the protected constructor reads
 * back.
 */
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using CybeDex.Structs;
using System;
using System.Runtime.Serialization;

namespace IPC.Messages.Alerts
{
    [Serializable]
    [DataContract]
    public class UpdateSystemAlertIpcMessage : Message
    {
        [DataMember]
        public SystemAlertInfo SystemAlert { get { return systemAlert; } }

        [DataMember]
        public bool UpdateSucceeded { get; }

        /// <summary>
        /// Backing field for SystemAlert, assigned only in the constructors.
        /// </summary>
        private readonly SystemAlertInfo systemAlert;

        [IgnoreDataMember]
        public static UpdateSystemAlertIpcMessage Request = new UpdateSystemAlertIpcMessage();

        private UpdateSystemAlertIpcMessage()
        {
            systemAlert = default(SystemAlertInfo);
            UpdateSucceeded = false;
        }

        public UpdateSystemAlertIpcMessage(SystemAlertInfo systemAlert, bool success)
        {
            this.systemAlert = systemAlert;
            UpdateSucceeded = success;
        }

        #region Serialization

        protected UpdateSystemAlertIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            systemAlert = info.GetValueStruct<SystemAlertInfo>("SystemAlert");
            // GetBoolean is the standard SerializationInfo getter, so a stream missing this key
            // throws instead of defaulting to false.
            UpdateSucceeded = info.GetBoolean("UpdateSucceeded");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValue("SystemAlert", SystemAlert);
            info.AddValue("UpdateSucceeded", UpdateSucceeded);
        }

        #endregion
    }
}
