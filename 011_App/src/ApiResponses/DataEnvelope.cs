/*
 * Keeps a response's "data" member as a raw JToken of any shape.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiResponses
{
    public class DataEnvelope {
        [JsonProperty("data")]
        public JToken Data { get; set; }
    }
}
