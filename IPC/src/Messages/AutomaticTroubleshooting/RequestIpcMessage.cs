/*
 * Wraps one Request value for sending. Serialize writes it under "Request", and the protected
 * serialization constructor reads it back.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;
using WelleRo.Utilities.Diagnostics.Tests;

namespace IPC.Messages.AutomaticTroubleshooting
{
    /// <summary>
    /// Carries a troubleshooting request (start, cancel, log file...) from the interface.
    /// </summary>
    [Serializable]
    [DataContract]
    public class RequestIpcMessage : Message
    {
        [DataMember]
        public Request Request { get; }

        public RequestIpcMessage(Request request)
        {
            Request = request;
        }

        #region Serialization

        /// <summary>
        /// Protected, so a derived message can chain its own serialization constructor to this one.
        /// </summary>
        protected RequestIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // The key matches the one Serialize writes, so both must change together.
            Request = info.GetValueStruct<Request>("Request");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Written unconditionally, so every serialized message carries a Request entry.
            info.AddValue("Request", Request);
        }

        #endregion
    }
}
