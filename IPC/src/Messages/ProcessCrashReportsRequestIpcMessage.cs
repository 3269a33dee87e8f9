/*
 * An immutable request carrying a user's application data path. Serialize writes it under
 * "UserAppDataPath" through AddValueIfNotNull, and the private serialization constructor reads it
 * back.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;

namespace IPC.Messages
{
    /// <summary>
    /// Asks the service to send the crash reports found under the user's application data folder.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class ProcessCrashReportsRequestIpcMessage : Message
    {
        [DataMember]
        public string UserAppDataPath { get; }

        /// <summary>
        /// The path is stored as given, with no check.
        /// </summary>
        public ProcessCrashReportsRequestIpcMessage(string userAppDataPath)
        {
            UserAppDataPath = userAppDataPath;
        }

        #region Serialization

        /// <summary>
        /// A null info throws ArgumentNullException before any read.
        /// </summary>
        private ProcessCrashReportsRequestIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Uses the same key as Serialize, so a rename on one side alone breaks the round trip.
            UserAppDataPath = info.GetValueOrNull<string>("UserAppDataPath");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValueIfNotNull("UserAppDataPath", UserAppDataPath);
        }

        #endregion
    }
}
