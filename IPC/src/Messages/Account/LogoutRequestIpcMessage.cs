/*
 * An immutable request naming a user. Serialize writes the name under the single key "Username",
 * and the private serialization constructor reads it back.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;

namespace IPC.Messages.Account
{
    /// <summary>
    /// Asks the service to log the given user out.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class LogoutRequestIpcMessage : Message
    {
        [DataMember]
        public string Username { get; }

        /// <summary>
        /// The username is stored as given, with no check, so null is kept as null.
        /// </summary>
        public LogoutRequestIpcMessage(string username)
        {
            Username = username;
        }

        #region Serialization

        private LogoutRequestIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Reads the same "Username" key that Serialize writes. Renaming either side alone
            // loses the value in transit.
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
