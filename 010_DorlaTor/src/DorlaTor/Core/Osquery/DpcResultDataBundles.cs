using Newtonsoft.Json;

namespace DorlaTor.Core.Osquery
{
    public class DpcResultDataBundles
    {
        [JsonProperty("bundles")]
        public DpcResultBundle[] Bundles { get; set; }
    }
}
