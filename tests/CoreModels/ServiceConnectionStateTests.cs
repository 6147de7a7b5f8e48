using DorlaTor.Core.Sdp.Models;
using Xunit;

namespace Tests.CoreModels;

public class ServiceConnectionStateTests
{
    [Fact]
    public void AWireGuardUpdateIsReadWithItsPeerSettings()
    {
        const string json = "{\"serviceId\":\"s1\",\"networkId\":\"n1\",\"serviceType\":\"wireguard\",\"state\":\"Open\"," +
                            "\"ipAddress\":\"203.0.113.7\",\"serviceConnection\":{\"gatewayDns\":\"10.0.0.1\",\"clientAddress\":\"10.8.0.2/32\"," +
                            "\"gatewayEndpoint\":\"203.0.113.7:51820\",\"gatewayPublicKey\":\"pub\",\"allowedIps\":\"10.0.0.0/8\"}}";

        var state = ServiceConnectionState.GetFromJson(json);

        var wireGuard = Assert.IsType<WireGuardServiceConnectionState>(state);
        Assert.Equal(ServiceConnectionState.Codes.Open, wireGuard.State);
        Assert.Same(wireGuard.ServiceConnection, wireGuard.Connection);
        Assert.Equal("10.8.0.2/32", wireGuard.Connection.ClientAddress);
        Assert.Equal("10.0.0.1", wireGuard.ServiceConnection.GatewayDNS);
    }

    [Fact]
    public void AnotherProtocolsUpdateStaysAPlainState()
    {
        var state = ServiceConnectionState.GetFromJson(
            "{\"serviceType\":\"openvpn\",\"state\":\"Closed\",\"closeReason\":\"SocketClosed\",\"serviceConnection\":{\"port\":1194,\"protocol\":\"udp\"}}");

        Assert.IsNotType<WireGuardServiceConnectionState>(state);
        Assert.Equal(ServiceConnectionState.CloseReasons.SocketClosed, state.CloseReason);
        Assert.Equal(1194, state.ServiceConnection.Port);
    }

    [Fact]
    public void InclusionSplitTunnelingRoutesOnlyTheGatewaysNetworksAndKeepsLocalDns()
    {
        var connection = new WireGuardServiceConnection { AllowedIps = "10.0.0.0/8", GatewayDNS = "10.0.0.1" };

        var inclusion = connection.ToTunnelConfig("key", splitTunnelingEnabled: true, exclusionMode: false, localDnsAllowed: true);
        var full = connection.ToTunnelConfig("key", splitTunnelingEnabled: false, exclusionMode: false, localDnsAllowed: true);

        Assert.Equal("10.0.0.0/8", inclusion.AllowedIps);
        Assert.Null(inclusion.Dns);
        Assert.Equal("0.0.0.0/0", full.AllowedIps);
        Assert.Equal("10.0.0.1", full.Dns);
    }
}
