using Newtonsoft.Json;

namespace DorlaTor.Core.Osquery
{
    public class DpcResultQuery
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("result")]
        public bool Result { get; set; }

        [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)]
        public DpcResultQueryPayload Payload { get; set; }

        [JsonProperty("errorDescription", NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorDescription { get; set; }
    }
}
