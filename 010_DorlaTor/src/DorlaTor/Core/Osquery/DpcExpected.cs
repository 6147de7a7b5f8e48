using Newtonsoft.Json;

namespace DorlaTor.Core.Osquery
{
    public class DpcExpected
    {
        [JsonProperty("results")]
        public DpcExpectedResult[] Results { get; set; }
    }
}
