/*
 * Carries the current user name and account settings; both may be null, as the parameterless
 * constructor leaves them. Serialize writes each key through AddValueIfNotNull, and the
 * deserializing constructor reads each one through GetValueOrNull, so the key names "AccountInfo"
 * and "CurrentUser" must match in both places.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using CybeDex;

namespace IPC.Messages.Account
{
    [Serializable]
    [DataContract]
    public class PublishAccountStateIpcMessage : Message
    {
        [DataMember]
        public string CurrentUser { get; }
        [DataMember]
        public AccountSettingsBag AccountInfo { get; }

        /// <summary>
        /// Yields a message with no user and no settings.
        /// </summary>
        public PublishAccountStateIpcMessage()
        {
            AccountInfo = null;
            CurrentUser = null;
        }

        public PublishAccountStateIpcMessage(string currentUser, AccountSettingsBag accountInfo)
        {
            AccountInfo = accountInfo;
            CurrentUser = currentUser;
        }

        #region Serialization

        /// <summary>
        /// Protected, so a derived message type can chain to it when deserializing.
        /// </summary>
        protected PublishAccountStateIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            AccountInfo = info.GetValueOrNull<AccountSettingsBag>("AccountInfo");
            CurrentUser = info.GetValueOrNull<string>("CurrentUser");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValueIfNotNull("AccountInfo", AccountInfo);
            info.AddValueIfNotNull("CurrentUser", CurrentUser);
        }

        #endregion
    }
}
