using Newtonsoft.Json;

namespace DorlaTor.Core.Osquery
{
    public class DpcResultQueryPayload
    {
        /// <summary>The expected values no output row matched.</summary>
        [JsonProperty("failed")]
        public string[] Failed { get; set; }
    }
}
