/*
 * A state message that carries the installer's path, fixed at construction and serialized under
 * "InstallerPath". As a StateMessage, IpcStateManager can keep it by its StateId and send it again
 * when the other end connects.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;
using WelleRo.Utilities;

namespace IPC.Messages
{
    /// <summary>
    /// Tells the interface where the downloaded installer for a reinstall is.
    /// </summary>
    [Serializable]
    [DataContract]
    public sealed class ReinstallRequiredIpcStateMessage : StateMessage
    {
        [DataMember]
        public string InstallerPath { get; }

        public ReinstallRequiredIpcStateMessage(string installerPath)
        {
            InstallerPath = installerPath;
        }

        #region Serialization

        /// <summary>
        /// Private, as the class is sealed; a null info throws ArgumentNullException.
        /// </summary>
        private ReinstallRequiredIpcStateMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Reads the key that Serialize writes, so the two must stay in step.
            InstallerPath = info.GetValueOrNull<string>("InstallerPath");
        }

        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            info.AddValueIfNotNull("InstallerPath", InstallerPath);
        }

        #endregion
    }
}
