using Newtonsoft.Json;

namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// A device posture (DPC) profile: the bundles of checks the device must pass.
    /// </summary>
    public class DpcData
    {
        [JsonProperty("profileId")]
        public string ProfileId { get; set; }

        [JsonProperty("bundles")]
        public DpcBundle[] Bundles { get; set; }
    }
}
