/*
 * Holds the VPN firewall option from a JSON object: Json.NET fills the two private-setter booleans
 * from the "available" and "enabled" keys. The static schema, which VpnInformationSpec embeds
 * under "opt_vpnfw", types both keys as booleans.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;

namespace CybeDex.Classes {
    [Serializable]
    public class VpnFirewallOptionSpec {

        [JsonProperty( PropertyName = "available" )]
        public bool VpnFirewallOptionNatFirewallAvailable { get; private set; }

        [JsonProperty( PropertyName = "enabled" )]
        public bool VpnFirewallOptionNatFirewallActive { get; private set; }

        public static JsonSchema VpnFirewallOptionSpecSchema { get; } = new JsonSchema() {
            Type = JsonSchemaType.Object,
            Properties = new Dictionary<string, JsonSchema> {
                { "available", new JsonSchema { Type = JsonSchemaType.Boolean } },
                { "enabled", new JsonSchema { Type = JsonSchemaType.Boolean } },
            }
        };

    }
}
