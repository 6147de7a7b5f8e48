namespace sdpv2.api.constants
{
    /// <summary>
    /// Enum of SDPv2 channel states.
    /// </summary>
    [System.Flags]
    public enum ChannelState : int
    {
        /// <summary>
        /// SDPv2 channel is disconnected.
        /// </summary>
        Disconnected = 0x0001,

        /// <summary>
        /// SDPv2 channel is connected.
        /// </summary>
        Connected = 0x0002,

        /// <summary>
        /// SDPv2 channel is in an error state.
        /// </summary>
        Error = 0x0004,

        /// <summary>
        /// SDPv2 channel is reconnecting to the service after a transient failure.
        /// </summary>
        Reconnecting = 0x0008,

        /// <summary>
        /// SDPv2 channel is in the process of disconnecting the service.
        /// </summary>
        Disconnecting = 0x0010,

        /// <summary>
        /// SDPv2 channel is connecting to the service.
        /// </summary>
        Connecting = 0x0020
    }
}
