/*
 * Generic envelope for library messages: deserialization fails unless userId, tenantId and a
 * non-null message body are present, while deviceIdentifier is optional.
 */
using Newtonsoft.Json;

namespace sdpv2.api.model
{
    public class SdpV2Message<T> where T : class
    {
        [JsonProperty("userId", Required = Required.Always)]
        public string UserId { get; set; }

        [JsonProperty("tenantId", Required = Required.Always)]
        public string TenantId { get; set; }

        [JsonProperty("deviceIdentifier")]
        public string? DeviceIdentifier { get; set; }

        [JsonProperty("message", Required = Required.Always)]
        public T? Message { get; set; }
    }
}
