namespace PacketHandling
{
    /// <summary>
    /// Outcome of handing a datagram back to the netfilter driver (DNS and DHCP replies). The
    /// driver's "invalid endpoint id" is reported as Skipped; the DNS redirector reads it as
    /// EndpointClosed, the socket that asked being gone.
    /// </summary>
    public enum InjectionResult
    {
        Success,
        Failed,
        Skipped,
        EndpointClosed = Skipped,
    }
}
