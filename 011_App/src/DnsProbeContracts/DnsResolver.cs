namespace DnsProbeContracts
{
    /// <summary>
    /// Checks that a host name resolves within the timeout. DnsNameProbe implements it. Callers
    /// name it by its namespace, as DnsResolution.DnsResolver is a different class.
    /// </summary>
    public interface DnsResolver
    {
        bool HasResolvableAddress(string host, int timeoutMs);
    }
}
