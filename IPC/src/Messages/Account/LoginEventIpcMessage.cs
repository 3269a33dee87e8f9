/*
 * An immutable message carrying a login event and a username. Serialize writes both under the keys
 * "Event" and "Username", and the private serialization constructor reads the same keys back.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;

namespace IPC.Messages.Account
{
    /// <summary>
    /// Tells the interface that a user was logged in or out by the service.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class LoginEventIpcMessage : Message
    {
        [DataMember]
        public LoginEvent Event { get; }

        [DataMember]
        public string Username { get; }

        public LoginEventIpcMessage(LoginEvent loginEvent, string username)
        {
            Event = loginEvent;
            Username = username;
        }

        #region Serialization

        /// <summary>
        /// Used by serialization to rebuild the message; a null info throws ArgumentNullException
        /// before any read.
        /// </summary>
        private LoginEventIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            Event = info.GetValueStruct<LoginEvent>("Event");
            // Reads the same "Username" key that Serialize writes through AddValueIfNotNull.
            // Renaming the key on one side alone breaks the round trip.
            Username = info.GetValueOrNull<string>("Username");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValue("Event", Event);
            info.AddValueIfNotNull("Username", Username);
        }

        #endregion
    }
}
