using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// The state of a service connection as the SDP reports it in its service connection update.
    /// A WireGuard or OpenVPN update carries that protocol's gateway settings, so <see cref="GetFromJson"/>
    /// reads it as a <see cref="WireGuardServiceConnectionState"/> or <see cref="OpenVpnServiceConnectionState"/>.
    /// </summary>
    public class ServiceConnectionState
    {
        public enum Codes
        {
            Opening,
            Open,
            Closed,

            // The same states under the other names the callers use.
            ConnectionOpened = Open,
            CONNECTED = Open,
            ConnectionClosed = Closed,
            CLOSED = Closed,
        }

        public enum CloseReasons
        {
            None,
            SocketClosed,
            UserRequested,
            AirplaneMode,
            Unknown,

            // The same reasons under the other names the callers use.
            DORLATOR_DISCONNECT = UserRequested,
            NeedsReboot = UserRequested,
            AIRPLANE_MODE = AirplaneMode,
            OutOfControl = AirplaneMode,
            ConnectionPrivilegeCompromised = AirplaneMode,
        }

        public const string WireGuardServiceType = "wireguard";

        public const string OpenVpnServiceType = "openvpn";

        [JsonProperty("serviceId")]
        public string ServiceId { get; set; }

        [JsonProperty("networkId")]
        public string NetworkId { get; set; }

        [JsonProperty("serviceType")]
        public string ServiceType { get; set; }

        [JsonProperty("state")]
        public Codes State { get; set; }

        [JsonProperty("closeReason")]
        public CloseReasons CloseReason { get; set; }

        /// <summary>
        /// The gateway's address.
        /// </summary>
        [JsonProperty("ipAddress")]
        public string IpAddress { get; set; }

        [JsonProperty("serviceConnection")]
        public ServiceConnection ServiceConnection { get; set; }

        public static ServiceConnectionState GetFromJson(string json)
        {
            var jsonObject = JObject.Parse(json);
            if (string.Equals((string)jsonObject["serviceType"], WireGuardServiceType, System.StringComparison.OrdinalIgnoreCase))
            {
                var state = jsonObject.ToObject<WireGuardServiceConnectionState>();
                state.Connection = jsonObject["serviceConnection"]?.ToObject<WireGuardServiceConnection>();
                return state;
            }

            if (string.Equals((string)jsonObject["serviceType"], OpenVpnServiceType, System.StringComparison.OrdinalIgnoreCase))
            {
                var state = jsonObject.ToObject<OpenVpnServiceConnectionState>();
                state.Connection = jsonObject["serviceConnection"]?.ToObject<OpenVpnServiceConnection>();
                return state;
            }

            return jsonObject.ToObject<ServiceConnectionState>();
        }

        public override string ToString()
        {
            return $"{ServiceType} {NetworkId}: {State} (close reason {CloseReason})";
        }
    }
}
