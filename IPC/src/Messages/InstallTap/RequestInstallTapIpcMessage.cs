/*
 * Carries three strings (a description prefix, a hardware id and an INF path) as a serializable
 * message. Serialize stores each string under its property name, and the protected constructor
 * reads each one back under that same name. The keys come from nameof, so renaming a property also
 * changes the key it is stored under.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;

namespace IPC.Messages.InstallTap
{
    [Serializable]
    public class RequestInstallTapIpcMessage : Message
    {
        public string TapDescriptionPrefix { get; }
        public string TapHardwareId { get; }
        public string TapInfPath { get; }


        /// <summary>
        /// Stores the arguments as given, without null or format checks.
        /// </summary>
        public RequestInstallTapIpcMessage(string tapDescriptionPrefix, string tapHardwareId, string tapInfPath)
        {
            TapDescriptionPrefix = tapDescriptionPrefix;
            TapHardwareId = tapHardwareId;
            TapInfPath = tapInfPath;
        }

        /// <summary>
        /// Deserialization constructor that rebuilds the message from the values Serialize stored.
        /// </summary>
        protected RequestInstallTapIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            TapDescriptionPrefix = info.GetValue<string>(nameof(TapDescriptionPrefix));
            TapHardwareId = info.GetValue<string>(nameof(TapHardwareId));
            TapInfPath = info.GetValue<string>(nameof(TapInfPath));
        }

        /// <summary>
        /// Adds each string as it is, so null values are passed on to the formatter unchanged.
        /// </summary>
        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            info.AddValue(nameof(TapDescriptionPrefix), TapDescriptionPrefix);
            info.AddValue(nameof(TapHardwareId), TapHardwareId);
            info.AddValue(nameof(TapInfPath), TapInfPath);
        }
    }
}
