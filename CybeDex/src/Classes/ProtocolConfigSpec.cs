/*
 * Deserialises a protocol's JSON object, with Json.NET binding the "ports" key to Ports through
 * its private setter. It also exposes a matching schema that reuses the port-range collection's
 * schema for that key.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;

namespace CybeDex.Classes {
    [Serializable]
    public class ProtocolConfigSpec {

        [JsonProperty( PropertyName = "ports" )]
        public PortRangeCollectionSpec Ports { get; private set; }

        public static JsonSchema ProtocolConfigSpecSchema { get; } = new JsonSchema() {
            Type = JsonSchemaType.Object,
            Properties = new Dictionary<string, JsonSchema>
            {
                { "ports", PortRangeCollectionSpec.PortRangeCollectionSpecSchema },
            }
        };

    }
}
