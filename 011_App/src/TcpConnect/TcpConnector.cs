/*
 * Tries one TCP connection to a host and port within a timeout, optionally binding the client to a
 * local source address first. It returns a bool and never throws from a failed connect; failures
 * are logged at trace level with the message passed through RemoveSensitiveData.
 */
using System;
using System.Net;
using System.Net.Sockets;
using NLog;
using DorlaTor.Core.Security;

namespace TcpConnect;

public class TcpConnector : TcpConnect.ITcpConnector
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public bool TryConnect(string host, int port, int timeoutMs, IPAddress sourceAddress)
    {
        using TcpClient client = CreateClient(sourceAddress);
        // The token cancels the connect after timeoutMs; the resulting exception is caught below
        // and turned into false.
        using var cts = new System.Threading.CancellationTokenSource(timeoutMs);

        try
        {
            client.ConnectAsync(host, port, cts.Token).GetAwaiter().GetResult();
            return client.Connected;
        }
        catch (Exception ex)
        {
            Logger.Trace($"TcpConnectHelper: connect to {host}:{port} failed: {ex.GetType().Name} {LogDataSecurity.RemoveSensitiveData(ex.Message)}");
            return false;
        }
    }

    private static TcpClient CreateClient(IPAddress sourceAddress)
    {
        if (sourceAddress == null || Equals(sourceAddress, IPAddress.Any))
        {
            return new TcpClient();
        }

        try
        {
            // Port 0 lets the OS pick the local port. If binding fails, the code falls back to an
            // unbound client instead of giving up.
            return new TcpClient(new IPEndPoint(sourceAddress, 0));
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, $"TcpConnectHelper: bind to source {sourceAddress} failed, using unbound client");
            return new TcpClient();
        }
    }
}
