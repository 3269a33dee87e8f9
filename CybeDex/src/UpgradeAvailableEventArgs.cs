/*
 * Data contract event args announcing an available upgrade, with the new version number, the
 * upgrade path and the release mode.
 */
using System.Runtime.Serialization;
using WelleRo.TeltaLix.Enums;

namespace CybeDex
{
    using System;

    [DataContract]       
    public class UpgradeAvailableEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves every property at its default.
        /// </summary>
        public UpgradeAvailableEventArgs()
        {
        }

        /// <summary>
        /// Sets only the version and path; UpdateReleaseMode stays at its enum default.
        /// </summary>
        public UpgradeAvailableEventArgs(string newVersionNumber, string upgradePath)
        {
            this.NewVersionNumber = newVersionNumber;
            this.UpgradePath = upgradePath;
        }

        [DataMember]
        public string NewVersionNumber { get; set; }

        [DataMember]
        public string UpgradePath { get; set; }

        [DataMember]
        public ReleaseMode UpdateReleaseMode { get; set; }
    }
}
