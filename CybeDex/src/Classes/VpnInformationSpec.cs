/*
 * Holds the VPN account information deserialised from JSON. Json.NET fills each private setter
 * through its [JsonProperty] name, and a static schema describes the same document. Nested parts
 * reuse other classes: the firewall option, protocol configuration, server locations and lock
 * definition each bind to their own type, and each pulls that type's static schema into this one.
 * Keys absent from the JSON leave their properties at the defaults of null, false or zero.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using CybeDex.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;

namespace CybeDex.Classes {
    [Serializable]
    public class VpnInformationSpec {

        [JsonProperty( PropertyName = "account_level" )]
        public string VpnInformationAccountLevel { get; private set; }

        [JsonProperty( PropertyName = "account_level_display" )]
        public string VpnInformationAccountLevelDisplay { get; private set; }

        /// <summary>
        /// Bound to VpnFirewallOptionSpec, whose "available" and "enabled" keys fill its two
        /// booleans.
        /// </summary>
        [JsonProperty( PropertyName = "opt_vpnfw" )]
        public VpnFirewallOptionSpec VpnInformationFirewallOption { get; private set; }

        /// <summary>
        /// ProtocolEnumConverter converts each string in the array to a Protocol value, matching
        /// the schema's string items.
        /// </summary>
        [JsonProperty( PropertyName = "protocols", ItemConverterType = typeof( ProtocolEnumConverter ) )]
        public List<Protocol> VpnInformationAccountProtocols { get; private set; }

        [JsonProperty( PropertyName = "protocol_config" )]
        public ProtocolConfigCollectionSpec ProtocolInformation { get; private set; }

        /// <summary>
        /// Each location is deserialised as a VPNServer, and the schema validates items against
        /// VPNServer.VpnServerSchema.
        /// </summary>
        [JsonProperty( PropertyName = "locations" )]
        public List<VPNServer> VpnInformationServerLocations { get; private set; }

        [JsonProperty( PropertyName = "locked" )]
        public VpnLockDefinitionSpec VpnInformationAccountLocked { get; private set; }

        [JsonProperty( PropertyName = "usage_based" )]
        public bool VpnInformationIsUsageBased { get; private set; }

        /// <summary>
        /// These counts are long, so values past Int32 range still deserialise; the schema types
        /// them as Integer.
        /// </summary>
        [JsonProperty( PropertyName = "usage_max" )]
        public long VpnInformationUsageMax { get; private set; }

        [JsonProperty( PropertyName = "base" )]
        public long VpnInformationUsageMaxBreakdownBase { get; private set; }

        [JsonProperty( PropertyName = "type" )]
        public string VpnInformationUsageMaxBreakdownExtraType { get; private set; }

        [JsonProperty( PropertyName = "amount" )]
        public long VpnInformationUsageMaxBreakdownExtraAmount { get; private set; }

        [JsonProperty( PropertyName = "remaining_bytes" )]
        public long VpnInformationRemainingBytes { get; private set; }

        /// <summary>
        /// Typed as object, so Json.NET keeps whatever JSON value arrives, such as a JObject for an
        /// object, without mapping it to a class.
        /// </summary>
        [JsonProperty( PropertyName = "nonrecurring" )]
        public object VpnInformationNonrecurring { get; private set; }

        [JsonProperty( PropertyName = "expired" )]
        public bool VpnInformationNonRecurringExpired { get; private set; }

        [JsonProperty( PropertyName = "expired_date" )]
        public string VpnInformationNonRecurringExpiredDate { get; private set; }

        [JsonProperty( PropertyName = "platforms" )]
        public string VpnInformationPlatformRestrictions { get; private set; }

        /// <summary>
        /// Built once at type initialisation, so changes to the referenced nested schemas flow into
        /// this one. No property schema sets Required, so a document missing any key can still
        /// validate.
        /// </summary>
        public static JsonSchema VpnInformationSpecSchema { get; } = new JsonSchema() {
            Type = JsonSchemaType.Object,
            Properties = new Dictionary<string, JsonSchema>
            {
                { "account_level", new JsonSchema { Type = JsonSchemaType.String } },
                { "account_level_display", new JsonSchema { Type = JsonSchemaType.String } },
                { "opt_vpnfw", VpnFirewallOptionSpec.VpnFirewallOptionSpecSchema },
                { "protocol_config", ProtocolConfigCollectionSpec.ProtocolConfigCollectionSpecSchema },
                {
                    "protocols", new JsonSchema {
                        Type = JsonSchemaType.Array,
                        Items = new List<JsonSchema>
                        {
                            new JsonSchema { Type = JsonSchemaType.String }
                        }
                    }
                },
                {
                    "locations", new JsonSchema {
                        Type = JsonSchemaType.Array,
                        Items = new List<JsonSchema>
                        {
                            VPNServer.VpnServerSchema
                        }
                    }
                },
                { "locked", VpnLockDefinitionSpec.VpnLockDefinitionSpecSchema },
                { "usage_based", new JsonSchema { Type = JsonSchemaType.Boolean } },
                { "usage_max", new JsonSchema { Type = JsonSchemaType.Integer } },
                {
                    "usage_max_breakdown", new JsonSchema {
                        Type = JsonSchemaType.Object,
                        Properties = new Dictionary<string, JsonSchema>
                        {
                            { "base", new JsonSchema { Type = JsonSchemaType.Integer } },
                            {
                                "extra", new JsonSchema {
                                    Type = JsonSchemaType.Array,
                                    Properties = new Dictionary<string, JsonSchema> {
                                        { "type", new JsonSchema { Type = JsonSchemaType.String } },
                                        { "amount", new JsonSchema { Type = JsonSchemaType.Integer } },
                                    }
                                }
                            },
                        }
                    }
                },
                { "remaining_bytes", new JsonSchema { Type = JsonSchemaType.Integer } },
                {
                    "nonrecurring", new JsonSchema {
                        Type = JsonSchemaType.Object,
                        Properties = new Dictionary<string, JsonSchema>
                        {
                            { "expired", new JsonSchema { Type = JsonSchemaType.Boolean } },
                            { "expired_date", new JsonSchema { Type = JsonSchemaType.String } },
                        }
                    }
                },
                { "platforms", new JsonSchema { Type = JsonSchemaType.String } },
            }
        };

        /// <summary>
        /// Parameterless constructor that Json.NET uses before it assigns the properties.
        /// </summary>
        public VpnInformationSpec() { }

    }
}
