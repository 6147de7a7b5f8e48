using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// A WireGuard service connection update; <see cref="Connection"/> holds the peer settings.
    /// </summary>
    public class WireGuardServiceConnectionState : ServiceConnectionState
    {
        /// <summary>
        /// The same object as <see cref="ServiceConnectionState.ServiceConnection"/>, read as
        /// WireGuard settings.
        /// </summary>
        [JsonIgnore]
        public WireGuardServiceConnection Connection
        {
            get => ServiceConnection as WireGuardServiceConnection;
            set => ServiceConnection = value;
        }
    }
}
