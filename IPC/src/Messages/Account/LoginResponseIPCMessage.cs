using System;
using System.Runtime.Serialization;
using Catel.IoC;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using CybeDex;
using Log;

namespace IPC.Messages.Account
{
    /// <summary>
    /// Outcome of a login, with the username and account settings.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class LoginResponseIpcMessage : Message
    {
        [Serializable]
        [DataContract]
        public enum LoginResult
        {
            [DataMember]
            UnknownFailure  = 1,
            [DataMember]
            InvalidCredentials = 2,
            [DataMember]
            AccountFraudLocked = 3,
            [DataMember]
            AccountUnconfirmed = 4,
            [DataMember]
            MobileOnlyAccount = 5,
            [DataMember]
            NoResponseFromServer = 6,
            [DataMember]
            ExpiredAccount = 7,
            [DataMember]
            NoVerification = 8,
            [DataMember]
            CancelSignup = 9,
            [DataMember]
            UpgradeRequired = 10,

            // The interface's names for the results above.
            UnknownError = UnknownFailure,
            Failure = UnknownFailure,
            Unverified = AccountUnconfirmed,
            NoNetworkAccess = NoResponseFromServer,
            AccountExpired = ExpiredAccount,

            // This is intentionally any arbitrary value that is equal only to Success
            // This value should never be used for an actual result; it's just to provide
            // backwards compatibility with the value "Success" when this switched to variable,
            // in the hope that some older version will somehow manage to talk to another newer one
            // with different constants
            [DataMember]
            Success = 0x00000040,
        }

        [DataMember]
        public LoginResult Result { get; }

        [DataMember]
        public string Username { get; }

        [DataMember]
        public AccountSettingsBag AccountSettings { get; }

        [IgnoreDataMember]
        private ILogger Logger { get; }

        /// <summary>
        /// Every instance starts as UnknownFailure with a null username until the chaining
        /// constructors overwrite it.
        /// </summary>
        private LoginResponseIpcMessage()
        {
            // The logger is resolved optionally and may be null; it is never serialized.
            Logger = this.TryResolveType<ILogger>();
            Result = LoginResult.UnknownFailure;
            Username = null;
        }

        public LoginResponseIpcMessage(LoginResult result, string username, AccountSettingsBag settings)
            : this()
        {
            Result = result;
            Username = username;
            AccountSettings = settings;
        }

        #region Serialization

        private LoginResponseIpcMessage(SerializationInfo info, StreamingContext context)
            : this()
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            Result = info.GetValueStruct<LoginResult>("Result");
            Username = info.GetString("Username");
            // Settings are read with a null fallback, while the result and username are read as
            // required entries.
            AccountSettings = info.GetValueOrNull<AccountSettingsBag>("AccountSettings");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValue("Result", Result);
            info.AddValue("Username", Username);
            // Settings are always written, even when null.
            info.AddValue("AccountSettings", AccountSettings);
        }

        #endregion
    }
}
