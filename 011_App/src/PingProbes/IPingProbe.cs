using System.Net;

namespace PingProbing
{
    /// <summary>
    /// Pings an address; true when it answered within the timeout.
    /// </summary>
    public interface IPingProbe
    {
        bool Ping(IPAddress ip, int timeoutMs);
    }
}
