/*
 * Carries a request for a single-use token from one process to another: the target URI, an
 * optional username and, when a password is given, that password encoded by the crypto service
 * together with its protection scope. The second public constructor chains to the first and adds
 * the password fields. The private constructor and Serialize form a matched pair, so their key
 * strings must stay identical.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;

using Catel.IoC;

using JaltaVan.Messaging.Messages;

using WelleRo.Utilities;

namespace IPC.Messages
{
    [SuppressMessage("SA1600", "SA1600: Elements should be documented.", Justification = "Reviewed. Suppression is OK here.")]
    [Serializable]
    [DataContract]
    public sealed class SingleUseTokenRequestIpcMessage : Message
    {
        [DataMember]
        public string EncodedPassword { get; }

        /// <summary>
        /// Null unless a password was supplied, which tells the receiver whether EncodedPassword is
        /// present.
        /// </summary>
        [DataMember]
        public DataProtectionScope? PasswordProtectionScope { get; }

        [DataMember]
        public Uri Uri { get; }

        [DataMember]
        public string Username { get; }

        public SingleUseTokenRequestIpcMessage(Uri uri, string username = null)
        {
            Uri = uri;
            Username = username;
        }

        public SingleUseTokenRequestIpcMessage(
            Uri uri,
            string username,
            SecureString password,
            DataProtectionScope protectionScope = DataProtectionScope.LocalMachine)
        : this(uri, username)
        {
            // A null password leaves EncodedPassword and PasswordProtectionScope unset, which
            // gives the same message as the two-argument constructor.
            if (password != null)
            {
                // The crypto service is resolved from the service locator on each construction, so
                // ICrypto must be registered before a password-bearing request is built.
                var cryptoService = this.GetServiceLocator().ResolveType<ICrypto>();
                EncodedPassword = cryptoService.EncodePassword(password, username, protectionScope);
                PasswordProtectionScope = protectionScope;
            }
        }

        /// <summary>
        /// This is the deserialization constructor; each key must match the one written in
        /// Serialize, or that property reads back empty.
        /// </summary>
        private SingleUseTokenRequestIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            EncodedPassword = info.GetValueOrNull<string>("EncodedPassword");
            PasswordProtectionScope = info.GetValueStructOrNull<DataProtectionScope>("PasswordProtectionScope");
            Uri = info.GetValueOrNull<Uri>("Uri");
            Username = info.GetValueOrNull<string>("Username");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            // Null properties are skipped here and read back with the OrNull getters, so a request
            // without a password or username round-trips with those values null.
            info.AddValueIfNotNull("EncodedPassword", EncodedPassword);
            info.AddValueIfNotNull("PasswordProtectionScope", PasswordProtectionScope);
            info.AddValueIfNotNull("Uri", Uri);
            info.AddValueIfNotNull("Username", Username);
        }
    }
}
