/*
 * Carries the reply to a single-use token request: a SutResult outcome, plus the username, token
 * and pre-authenticated URI. Result is a non-nullable enum, so it is always written and read. The
 * other three values are optional and are written only when not null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;

using JaltaVan.Messaging.Messages;

using WelleRo.Utilities;

namespace IPC.Messages
{
    [SuppressMessage("SA1600", "SA1600: Elements should be documented.", Justification = "Reviewed. Suppression is OK here.")]
    [Serializable]
    [DataContract]
    public sealed class SingleUseTokenResponseIpcMessage : Message
    {
        [DataMember]
        public Uri PreAuthedUri { get; }

        [DataMember]
        public SutResult Result { get; }

        [DataMember]
        public string Token { get; }

        [DataMember]
        public string Username { get; }

        /// <summary>
        /// The arguments are stored as given, with no checks, and a null reference value is simply
        /// left out when serialized.
        /// </summary>
        public SingleUseTokenResponseIpcMessage(SutResult result, string username, string token, Uri preAuthedUri)
        {
            PreAuthedUri = preAuthedUri;
            Result = result;
            Token = token;
            Username = username;
        }

        private SingleUseTokenResponseIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            // Result is read as a required struct because Serialize writes it unconditionally with
            // AddValue.
            Result = info.GetValueStruct<SutResult>("Result");
            PreAuthedUri = info.GetValueOrNull<Uri>("PreAuthedUri");
            Token = info.GetValueOrNull<string>("Token");
            Username = info.GetValueOrNull<string>("Username");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            info.AddValue("Result", Result);
            info.AddValueIfNotNull("PreAuthedUri", PreAuthedUri);
            info.AddValueIfNotNull("Token", Token);
            info.AddValueIfNotNull("Username", Username);
        }
    }
}
