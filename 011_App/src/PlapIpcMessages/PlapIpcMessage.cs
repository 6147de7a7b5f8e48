/*
 * JSON envelope pairing a message type, serialized as message_type, with an untyped payload
 * serialized as message_payload.
 */
using Newtonsoft.Json;
using DorlaTor.Service.PreLogonAccess.IPC.api.model;

namespace PlapIpcMessages
{
    public class PlapIpcMessage
    {
        [JsonProperty("message_type")]
        public PlapIpcMessageType MessageType { get; set; }

        [JsonProperty("message_payload")]
        public object MessagePayload { get; set; }
    }
}
