/*
 * Defines a server endpoint that reports whether it is enabled, its address and its name.
 */
namespace VpnCore.Endpoint;

public interface IServerEndpoint
{
    public bool IsEnabled();

    public string GetServerAddress();

    public string GetServerName();
}
