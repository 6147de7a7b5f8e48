using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// The SDP channel connection as the SDP reports it in its channel update event.
    /// </summary>
    public class ChannelConnection
    {
        public enum States
        {
            Closed,
            Open,
            Resumed,
            Update,
            Error,

            // The same states under the other names the callers use.
            Opened = Open,
            Updated = Update,
            OPENED = Open,
            UPDATE = Update,
        }

        public enum CloseReasons
        {
            None,
            UserRequested,
            SessionExpired,
            SocketClosed,
            ServerShutdown,
        }

        [JsonProperty("state")]
        public States State { get; set; }

        [JsonProperty("closeReason")]
        public CloseReasons CloseReason { get; set; }

        [JsonProperty("channelState")]
        public ChannelIdentity ChannelState { get; set; }

        [JsonProperty("userState")]
        public UserState UserState { get; set; }

        [JsonProperty("accountState")]
        public AccountState AccountState { get; set; }

        [JsonProperty("sessionSecret")]
        public SessionSecretPair SessionSecret { get; set; }

        public override string ToString()
        {
            return $"{State} (close reason {CloseReason})";
        }
    }
}
