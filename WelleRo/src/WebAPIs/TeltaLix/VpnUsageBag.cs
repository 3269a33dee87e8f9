using System;
using Newtonsoft.Json;

namespace WelleRo.WebAPIs.TeltaLix
{
    /// <summary>
    /// The usage of a usage-based account as the usage API reports it.
    /// </summary>
    [Serializable]
    public class VpnUsageBag
    {
        [JsonProperty(PropertyName = "usage_max")]
        public long UsageMax { get; set; }

        [JsonProperty(PropertyName = "remaining_bytes")]
        public long RemainingBytes { get; set; }
    }
}
