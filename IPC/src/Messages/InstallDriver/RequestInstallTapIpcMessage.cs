/*
 * Asks for a TAP driver to be installed, carrying the device description prefix, the hardware ID
 * and the INF file path as three strings. The constructor stores them as given. Serialize writes
 * each one under its property name, and the protected constructor reads them back by the same
 * keys.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;

namespace IPC.Messages.InstallDriver
{
    [Serializable]
    public class RequestInstallTapIpcMessage : Message
    {
        public string TapDescriptionPrefix { get; }
        public string TapHardwareId { get; }
        public string TapInfPath { get; }

        public RequestInstallTapIpcMessage(string tapDescriptionPrefix, string tapHardwareId, string tapInfPath)
        {
            TapDescriptionPrefix = tapDescriptionPrefix;
            TapHardwareId = tapHardwareId;
            TapInfPath = tapInfPath;
        }
        #region Serialization

        protected RequestInstallTapIpcMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Keys come from nameof, so renaming a property changes the wire key and breaks
            // reading data written under the old name. Serialize writes every key with plain
            // AddValue, even when the string is null.
            TapDescriptionPrefix = info.GetValue<string>(nameof(TapDescriptionPrefix));
            TapHardwareId = info.GetValue<string>(nameof(TapHardwareId));
            TapInfPath = info.GetValue<string>(nameof(TapInfPath));
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValue(nameof(TapDescriptionPrefix), TapDescriptionPrefix);
            info.AddValue(nameof(TapHardwareId), TapHardwareId);
            info.AddValue(nameof(TapInfPath), TapInfPath);
        }

        #endregion
    }
}
