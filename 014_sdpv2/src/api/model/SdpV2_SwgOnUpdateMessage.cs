/*
 * Types a Secure Web Gateway update message: its body needs a swg_profile key that may be null,
 * kept as an untyped object, plus a required swg_status holding an enabled flag.
 */
using Newtonsoft.Json;

namespace sdpv2.api.model
{
    public class SdpV2_SwgOnUpdateMessage : SdpV2Message<SwgOnUpdateMessageContent>
    {
    }

    public class SwgOnUpdateMessageContent
    {
        [JsonProperty("swg_profile", Required = Required.AllowNull)]
        public object? SwgPolicy { get; set; }

        [JsonProperty("swg_status", Required = Required.Always)]
        public SwgStatus Status { get; set; }
    }

    public class SwgStatus
    {
        [JsonProperty("enabled", Required = Required.Always)]
        public bool Enabled { get; set; }
    }
}
