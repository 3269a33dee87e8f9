/*
 * Describes a JSON object whose one named field is the string "cust_action", both as a Newtonsoft
 * JsonSchema for checking raw JSON and as a class Json.NET fills from that field.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;

namespace CybeDex.Classes
{
    [Serializable]
    public class VpnLockDefinitionSpec
    {
        public static JsonSchema VpnLockDefinitionSpecSchema { get; } = new JsonSchema
        {

            Type = JsonSchemaType.Object,
            Properties = new Dictionary<string, JsonSchema>
            {
                {
                    "cust_action",
                    new JsonSchema
                    {
                        Type = JsonSchemaType.String
                    }
                }
            }
        };

        /// <summary>
        /// The setter is private; Json.NET still assigns it because the property carries
        /// JsonProperty.
        /// </summary>
        [JsonProperty(PropertyName = "cust_action")]
        public string VpnLockCustomerAction { get; private set; }
    }
}
