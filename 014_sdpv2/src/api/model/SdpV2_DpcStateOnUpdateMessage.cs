/*
 * Types a DPC state update message: its body needs a dpc_bundle key that may be null, kept as an
 * untyped object, and a required dpc_status carrying an enabled flag.
 */
using Newtonsoft.Json;

namespace sdpv2.api.model
{
    public class SdpV2_DpcStateOnUpdateMessage : SdpV2Message<DpcStateOnUpdateMessageContent>
    {
    }

    public class DpcStateOnUpdateMessageContent
    {
        [JsonProperty("dpc_bundle", Required = Required.AllowNull)]
        public object? DpcBundle { get; set; }

        [JsonProperty("dpc_status", Required = Required.Always)]
        public DpcStatus Status { get; set; }
    }

    public class DpcStatus
    {
        [JsonProperty("enabled", Required = Required.Always)]
        public bool Enabled { get; set; }
    }
}
