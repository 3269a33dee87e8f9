/*
 * Builds a login request message. The constructor checks the username and password, turns the
 * SecureString password into an encoded string through the ICrypto service, and keeps only that
 * string along with its protection scope. The private deserializing constructor and Serialize use
 * the same five keys, so renaming a key in one means renaming it in the other. On read, an empty
 * username is rejected with a SerializationException.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using Catel.IoC;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;

#pragma warning disable RCS1084

namespace IPC.Messages.Account
{
    [Serializable]
    [DataContract]
    public sealed class LoginRequestIpcMessage : Message
    {
        [DataMember]
        public string Username { get;  }

        [DataMember]
        public string EncodedPassword { get; }

        [DataMember]
        public DataProtectionScope? PasswordProtectionScope { get; }

        [DataMember]
        public string APIHostname { get; }

        [DataMember]
        public bool AllowConnectToCritical { get; }

        /// <summary>
        /// Rejects a null or empty username and a null password before any encoding; the scope
        /// defaults to LocalMachine and the hostname to an empty string.
        /// </summary>
        public LoginRequestIpcMessage(string username, SecureString password, string apiHostname = "", bool allowConnectToCritical = false, DataProtectionScope protectionScope = System.Security.Cryptography.DataProtectionScope.LocalMachine)
                : base()
        {
            if (username == null)
			    throw new ArgumentNullException(nameof(username));
            if (username.Length <= 0)
                throw new ArgumentException("username must not be empty", nameof(username));
            if (password == null)
                throw new ArgumentNullException(nameof(password));

            // ICrypto must be registered with the service locator before any instance is built;
            // the username and scope go into the encoding along with the password.
            var encodedPassword = this.GetServiceLocator().ResolveType<ICrypto>()
                .EncodePassword(password, username, protectionScope);

            Username = username;
            EncodedPassword = encodedPassword;
            PasswordProtectionScope = protectionScope;
            APIHostname = apiHostname;
            AllowConnectToCritical = allowConnectToCritical;
        }

        #region Serialization

        private LoginRequestIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            var username = info.GetString("Username");
            if (username.Length <= 0)
            {
                throw new SerializationException("Username must not be empty");
            }

            Username = username;
            EncodedPassword = info.GetString("EncodedPassword");
            PasswordProtectionScope = info.GetValueStructOrNull<DataProtectionScope>("PasswordProtectionScope");
            APIHostname = info.GetString("APIHostname");
            AllowConnectToCritical = info.GetValueStruct<bool>("AllowConnectToCritical");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValue("EncodedPassword", EncodedPassword);
            info.AddValue("Username", Username);
            info.AddValueIfNotNull("PasswordProtectionScope", PasswordProtectionScope);
            info.AddValue("APIHostname", APIHostname);
            info.AddValue("AllowConnectToCritical", AllowConnectToCritical);
        }

        #endregion
    }
}
