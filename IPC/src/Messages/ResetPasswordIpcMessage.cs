/*
 * An immutable request naming one account. Serialize writes the name under "Username", and the
 * private serialization constructor reads it back.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;

namespace IPC.Messages
{
    /// <summary>
    /// Asks for a password reset of the given account.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class ResetPasswordIpcMessage : Message
    {
        [DataMember]
        public string Username { get; }

        /// <summary>
        /// The username is stored as given, with no check, so null is kept as null.
        /// </summary>
        public ResetPasswordIpcMessage(string username)
        {
            Username = username;
        }

        #region Serialization

        private ResetPasswordIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Reads the same "Username" key that Serialize writes. Renaming either side alone
            // loses the value.
            Username = info.GetValueOrNull<string>("Username");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValueIfNotNull("Username", Username);
        }

        #endregion
    }
}
