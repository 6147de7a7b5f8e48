using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// An OpenVPN service connection update; <see cref="Connection"/> holds the gateway settings.
    /// </summary>
    public class OpenVpnServiceConnectionState : ServiceConnectionState
    {
        /// <summary>
        /// The same object as <see cref="ServiceConnectionState.ServiceConnection"/>, read as
        /// OpenVPN settings.
        /// </summary>
        [JsonIgnore]
        public OpenVpnServiceConnection Connection
        {
            get => ServiceConnection as OpenVpnServiceConnection;
            set => ServiceConnection = value;
        }
    }
}
