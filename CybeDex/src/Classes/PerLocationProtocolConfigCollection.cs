/*
 * Reads a JSON object keyed by protocol name into one PerLocationProtocolConfig per protocol and
 * looks them up by Protocol value. For the later Chameleon versions, lookup falls back to the base
 * Chameleon entry. GetAllIPs gathers the endpoint IPs of a fixed subset of the protocols. The
 * static schema names five keys, while six JSON keys are mapped to properties, "Chameleon:v3"
 * being the one left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CybeDex.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;

namespace CybeDex.Classes
{
    [Serializable]
    [DataContract]
    public class PerLocationProtocolConfigCollection
    {
        public static JsonSchema PerLocationProtocolConfigCollectionSchema { get; } = new JsonSchema
        {
            Type = JsonSchemaType.Object,
            Properties = new Dictionary<string, JsonSchema>
            {
                { "Chameleon", PerLocationProtocolConfig.PerLocationProtocolConfigSchema },
                { "Chameleon:v2", PerLocationProtocolConfig.PerLocationProtocolConfigSchema },
                { "OpenVPN-256", PerLocationProtocolConfig.PerLocationProtocolConfigSchema },
                { "IKEv2", PerLocationProtocolConfig.PerLocationProtocolConfigSchema },
                { "WireGuard", PerLocationProtocolConfig.PerLocationProtocolConfigSchema }
            }
        };


        [DataMember, JsonProperty("Chameleon")]
        public PerLocationProtocolConfig Chameleon { get; private set; }

        [DataMember, JsonProperty("Chameleon:v2")]
        public PerLocationProtocolConfig Chameleon2 { get; private set; }

        [DataMember, JsonProperty("Chameleon:v3")]
        public PerLocationProtocolConfig Chameleon3 { get; private set; }

        [DataMember, JsonProperty("OpenVPN-256")]
        public PerLocationProtocolConfig OpenVPN256 { get; private set; }

        [DataMember, JsonProperty("IKEv2")]
        public PerLocationProtocolConfig IKEv2 { get; private set; }

        [DataMember, JsonProperty("WireGuard")]
        public PerLocationProtocolConfig WireGuard { get; private set; }

        /// <summary>
        /// Example: for Protocol.Chameleon3 with no "Chameleon:v3" entry but a "Chameleon" entry,
        /// the Chameleon config is returned. A protocol not listed here gives null.
        /// </summary>
        public PerLocationProtocolConfig this[Protocol key]
        {
            get
            {
                switch (key)
                {
                    case Protocol.IKEv2: return this.IKEv2;
                    case Protocol.OpenVPN256: return this.OpenVPN256;
                    case Protocol.Chameleon: return this.Chameleon;
                    case Protocol.Chameleon2: return this.Chameleon2 ?? this.Chameleon;
                    case Protocol.Chameleon3: return this.Chameleon3 ?? this.Chameleon;
                    case Protocol.WireGuard: return this.WireGuard;
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Only IKEv2, OpenVPN256, Chameleon and WireGuard are read, so Chameleon2 and Chameleon3
        /// IPs are not included. Missing configs and null IPs are skipped, duplicates are kept, and
        /// the sequence is evaluated lazily on enumeration.
        /// </summary>
        internal IEnumerable<string> GetAllIPs()
        {
            return new[] { this.IKEv2, this.OpenVPN256, this.Chameleon, this.WireGuard }
                .Select(c => c?.IP)
                .Where(ip => ip is not null);
        }
    }
}
