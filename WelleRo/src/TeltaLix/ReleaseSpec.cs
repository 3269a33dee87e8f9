/*
 * Holds one release entry from the update feed as a serializable class, with a JSON schema for
 * checking feed entries. The schema covers eight feed fields, of which ReleaseMode, Version and
 * UpgradeUrl are required. Two further properties hold client-side state and have no schema entry.
 */
using WelleRo.TeltaLix.Enums;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;

namespace WelleRo.TeltaLix
{
    /// <summary>
    /// One release listed in the update feed, plus what the client knows of it locally.
    /// </summary>
    [Serializable]
    public class ReleaseSpec
    {
        /// <summary>
        /// The fields of a release in the feed; LocalFilePath and Available are local only.
        /// </summary>
        public static JsonSchema ReleaseSpecSchema { get; } = new JsonSchema()
        {
            Type = JsonSchemaType.Object,
            Properties = new Dictionary<string, JsonSchema>
            {
                { nameof(ReleaseMode), new JsonSchema() { Type = JsonSchemaType.String | JsonSchemaType.Integer, Required = true } },
                { nameof(Version), new JsonSchema() { Type = JsonSchemaType.String, Required = true } },
                { nameof(UpgradeUrl), new JsonSchema() { Type = JsonSchemaType.String, Required = true } },
                { nameof(UpgradeHash), new JsonSchema() { Type = JsonSchemaType.String } },
                { nameof(StagedSeed), new JsonSchema() { Type = JsonSchemaType.String } },
                { nameof(StagedPercentage), new JsonSchema() { Type = JsonSchemaType.Integer } },
                { nameof(Platforms), new JsonSchema() { Type = JsonSchemaType.Array, Items = new List<JsonSchema>() { new JsonSchema() { Type = JsonSchemaType.String } } } },
                { nameof(ChangeLogUrl), new JsonSchema() { Type = JsonSchemaType.String } }
            }
        };

        /// <summary>
        /// The schema accepts this field as either a string or an integer.
        /// </summary>
        public ReleaseMode ReleaseMode { get; set; }

        /// <summary>
        /// The schema types this as a string, while the property is a System.Version.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// Required by the schema as a string, but held here as a Uri.
        /// </summary>
        public Uri UpgradeUrl { get; set; }

        public string UpgradeHash { get; set; }

        public string StagedSeed { get; set; }

        /// <summary>
        /// The schema declares an integer and sets no range on it.
        /// </summary>
        public int StagedPercentage { get; set; }

        public List<string> Platforms { get; set; }

        /// <summary>
        /// Not in the schema, so feed validation neither requires nor checks it.
        /// </summary>
        public string LocalFilePath { get; set; }

        public bool Available { get; set; }

        public Uri ChangeLogUrl { get; set; }
    }
}
