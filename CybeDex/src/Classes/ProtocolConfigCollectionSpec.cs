/*
 * Holds one ProtocolConfigSpec per VPN protocol, keyed by the JsonProperty names, and exposes a
 * static JsonSchema that lists the same eight keys, each checked against the shared
 * ProtocolConfigSpec schema. When a protocol is added, its property and its schema entry have to
 * be added together by hand.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;

namespace CybeDex.Classes
{
    /// <summary>
    /// Every setter is private, so values arrive through deserialization; Json.NET can write
    /// private setters on members marked with JsonProperty.
    /// </summary>
    [Serializable]
    public class ProtocolConfigCollectionSpec
    {
        /// <summary>
        /// Protocol-wide specs keyed by JSON property names, separate from the per-location
        /// entries.
        /// </summary>
        [JsonProperty("Android")]
        public ProtocolConfigSpec Android { get; private set; }

        [JsonProperty("Chameleon")]
        public ProtocolConfigSpec Chameleon { get; private set; }
        /// <summary>
        /// The key keeps its colon, which a C# identifier cannot contain, so Chameleon2 and
        /// Chameleon3 carry versioned JSON names that differ from their property names.
        /// </summary>
        [JsonProperty("Chameleon:v2")]
        public ProtocolConfigSpec Chameleon2 { get; private set; }
        [JsonProperty("Chameleon:v3")]
        public ProtocolConfigSpec Chameleon3 { get; private set; }
 
        [JsonProperty("IPSec")]
        public ProtocolConfigSpec IPSec { get; private set; }

        [JsonProperty("IKEv2")]
        public ProtocolConfigSpec IKEv2 { get; private set; }

        /// <summary>
        /// A key missing from the JSON leaves its property null, so readers must check before use.
        /// </summary>
        [JsonProperty("OpenVPN-256")]
        public ProtocolConfigSpec OpenVPN256 { get; private set; }

        [JsonProperty("OpenVPN-160")]
        public ProtocolConfigSpec OpenVPN160 { get; private set; }

        /// <summary>
        /// Covers every mapped property, including "Chameleon:v3", "Android" and "IPSec", but not
        /// WireGuard.
        /// </summary>
        public static JsonSchema ProtocolConfigCollectionSpecSchema { get; } = new JsonSchema
        {
            Type = JsonSchemaType.Object,
            Properties = new Dictionary<string, JsonSchema>
            {
                { "Chameleon",    ProtocolConfigSpec.ProtocolConfigSpecSchema },
                { "Chameleon:v2", ProtocolConfigSpec.ProtocolConfigSpecSchema },
                { "Chameleon:v3", ProtocolConfigSpec.ProtocolConfigSpecSchema },
                { "OpenVPN-256",  ProtocolConfigSpec.ProtocolConfigSpecSchema },
                { "OpenVPN-160",  ProtocolConfigSpec.ProtocolConfigSpecSchema },
                { "Android",      ProtocolConfigSpec.ProtocolConfigSpecSchema },
                { "IPSec",        ProtocolConfigSpec.ProtocolConfigSpecSchema },
                { "IKEv2",        ProtocolConfigSpec.ProtocolConfigSpecSchema }
            }
        };
    }
}
