namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// Why the router probe found no usable router.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum RouterStatusError
    {
        PhysicalSwitchOff,
        NetworkInterfaceNotFound,
        NetworkInterfaceDown,
        DefaultGatewayNotFound,
        GatewayPingNotAllowed,
    }
}
