/*
 * An immutable reply holding one flag, LogoutSucceeded. Serialize writes it and the private
 * serialization constructor reads it back under the same key.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;

namespace IPC.Messages.Account
{
    /// <summary>
    /// Reports whether a requested logout succeeded.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class LogoutResponseIpcMessage : Message
    {
        [DataMember]
        public bool LogoutSucceeded { get; }

        public LogoutResponseIpcMessage(bool logoutSucceeded)
        {
            LogoutSucceeded = logoutSucceeded;
        }

        #region Serialization

        /// <summary>
        /// A null info throws ArgumentNullException instead of failing later on the read.
        /// </summary>
        private LogoutResponseIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Serialize always writes this key, false included, so it is there to read.
            LogoutSucceeded = info.GetValueStruct<bool>("LogoutSucceeded");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValue("LogoutSucceeded", LogoutSucceeded);
        }

        #endregion
    }
}
