/*
 * Maps the status, code and data fields of a JSON response onto typed properties by their
 * Newtonsoft.Json names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiResponses
{
    public class ApiResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("data")]
        public ApiPayload Data { get; set; }
    }
}
