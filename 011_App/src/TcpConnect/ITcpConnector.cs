using System.Net;

namespace TcpConnect
{
    /// <summary>
    /// Opens a TCP connection to a host and port from an optional source address; true when it
    /// connected within the timeout. TcpConnector implements it.
    /// </summary>
    public interface ITcpConnector
    {
        bool TryConnect(string host, int port, int timeoutMs, IPAddress sourceAddress);
    }
}
