using WelleRo.TeltaLix.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace WelleRo.TeltaLix
{
    /// <summary>
    /// Serializable copy of a ReleaseSpec, with a copy constructor that takes the values of an existing ReleaseSpec.
    /// </summary>
    [Serializable]
    public class SerializableReleaseSpec
    {
        /// <summary>
        /// Parameterless constructor lets serializers create an empty instance and fill the
        /// properties afterwards.
        /// </summary>
        public SerializableReleaseSpec()
        {
        }

        /// <summary>
        /// Copies each value from spec, so spec must not be null or the first read throws.
        /// </summary>
        public SerializableReleaseSpec(ReleaseSpec spec)
        {
            ReleaseMode = spec.ReleaseMode;
            Version = spec.Version;
            UpgradeUrl = spec.UpgradeUrl;
            UpgradeHash = spec.UpgradeHash;
            StagedSeed = spec.StagedSeed;
            StagedPercentage = spec.StagedPercentage;
            // The list reference itself is shared, so later changes to the source list show up
            // here too.
            Platforms = spec.Platforms;
            LocalFilePath = spec.LocalFilePath;
            Available = spec.Available;
            // The source's ChangeLogUrl is stored under the name ReleaseNotesUrl, so serialized
            // output uses the new name.
            ReleaseNotesUrl = spec.ChangeLogUrl;
        }

        /// <summary>
        /// Gets or sets the ReleaseMode enum.
        /// </summary>
        public ReleaseMode ReleaseMode { get; set; }

        /// <summary>
        /// Gets or sets the version (as its text in JSON, which has no constructor to make a
        /// Version with).
        /// </summary>
        [JsonConverter(typeof(VersionConverter))]
        public Version Version { get; set; }

        /// <summary>
        /// Gets or sets the upgrade URL.
        /// </summary>
        public Uri UpgradeUrl { get; set; }

        /// <summary>
        /// Gets or sets the upgrade hash.
        /// </summary>
        public string UpgradeHash { get; set; }

        /// <summary>
        /// Gets or sets the staged seed, a unique identifier used with staged percentage, et. al.
        /// </summary>
        public string StagedSeed { get; set; }

        /// <summary>
        /// Gets or sets the staged percentage, used to determine who is delivered the new version and when.
        /// </summary>
        public int StagedPercentage { get; set; }

        /// <summary>
        /// Gets or sets the platforms.
        /// </summary>
        public List<string> Platforms { get; set; }

        /// <summary>
        /// Gets or sets the file path to the local app staged for upgrade.
        /// </summary>
        public string LocalFilePath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether an upgrade for this app is available.
        /// </summary>
        public bool Available { get; set; }

        /// <summary>
        /// Gets or sets the release notes URL.
        /// </summary>
        public Uri ReleaseNotesUrl { get; set; }
    }
}
