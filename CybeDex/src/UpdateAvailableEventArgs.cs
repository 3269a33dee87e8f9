/*
 * Holds the details of an available update as event data, with every property marked as a data
 * member so the object can be serialized by data contract.
 */
using System;
using System.Runtime.Serialization;
using WelleRo.TeltaLix;
using Log;

namespace CybeDex
{
    [Serializable]
    [DataContract]
    public class UpdateAvailableEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves every property at its default: null strings, false flags and a null release.
        /// </summary>
        public UpdateAvailableEventArgs()
        {
        }

        /// <summary>
        /// Only the version and path are set here; the release mode, both flags and the release
        /// spec keep their defaults until assigned.
        /// </summary>
        public UpdateAvailableEventArgs(string newVersionNumber, string upgradePath)
        {
            NewVersionNumber = newVersionNumber;
            UpgradePath = upgradePath;
        }

        [DataMember]public string NewVersionNumber { get; set; }
        [DataMember]public string UpgradePath { get; set; }
        [DataMember]public WelleRo.TeltaLix.Enums.ReleaseMode UpdateReleaseMode { get; set; }
        [DataMember]public bool IsForceUpdateRequired { get; set; }
        [DataMember]public bool IsOSSupported { get; set; }
        [DataMember]public SerializableReleaseSpec AvailableRelease { get; set; }
    }
}
