/*
 * Describes one protocol's server endpoint for a location (IP, hostname, URL and TCP/UDP port
 * lists) as read from JSON through the Newtonsoft property names. Static JsonSchema objects
 * describe the expected JSON shape. The port schema is nested inside the location schema under
 * "ports".
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;

namespace CybeDex.Classes
{
    [Serializable]
    [DataContract]
    public class PerLocationProtocolConfig
    {
        public static JsonSchema PerLocationProtocolConfigSchema { get; } = new JsonSchema
        {
            Type = JsonSchemaType.Object,
            Properties = new Dictionary<string, JsonSchema>
            {
                { "hostname", new JsonSchema { Type = JsonSchemaType.String } },
                { "ip", new JsonSchema { Type = JsonSchemaType.String } },
                { "ports", PortRangeCollectionSpec.PortRangeCollectionSpecSchema },
                { "url", new JsonSchema { Type = JsonSchemaType.String } }
            }
        };

        [DataMember, JsonProperty("ip")]
        public string IP { get; set; }

        /// <summary>
        /// The JSON key "hostname" fills FQDN.
        /// </summary>
        [DataMember, JsonProperty("hostname")]
        public string FQDN { get; set; }

        /// <summary>
        /// Without DataMember this is left out of DataContract serialization; Json.NET sets it
        /// through the private setter because of JsonProperty.
        /// </summary>
        [JsonProperty("ports")]
        public PortRangeCollectionSpec Ports { get; private set; }
   
        [DataMember, JsonProperty("url")]
        public string Url { get; set; }
    }

    [Serializable]
    public class PortRangeCollectionSpec
    {
        /// <summary>
        /// Both "tcp" and "udp" are arrays whose items are arrays of integers; the schema does not
        /// fix how many integers each inner array holds.
        /// </summary>
        public static JsonSchema PortRangeCollectionSpecSchema { get; } = new JsonSchema
        {
            Type = JsonSchemaType.Object,
            Properties = new Dictionary<string, JsonSchema>
            {
                {
                    "tcp", new JsonSchema
                    {
                        Type = JsonSchemaType.Array,
                        Items = new List<JsonSchema>()
                        {
                            new() { Type = JsonSchemaType.Array, Items = new List<JsonSchema>() {new() { Type = JsonSchemaType.Integer }} }
                        }
                    }
                },
                {
                    "udp", new JsonSchema
                    {
                        Type = JsonSchemaType.Array,
                        Items = new List<JsonSchema>()
                        {
                            new() { Type = JsonSchemaType.Array, Items = new List<JsonSchema>() {new() { Type = JsonSchemaType.Integer }} }
                        }
                    }
                }
            }
        };
        [JsonProperty("tcp")]
        public List<List<int>> Tcp { get; private set; }

        [JsonProperty("udp")]
        public List<List<int>> Udp { get; private set; }
    }
}
