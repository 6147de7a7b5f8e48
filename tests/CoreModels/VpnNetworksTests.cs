using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.WebApiForSmb;
using Xunit;

namespace Tests.CoreModels;

public class VpnNetworksTests
{
    [Fact]
    public void TheSdpNetworksBecomeLocationsWithTheSessionCredentialsAndTheSplitTunnel()
    {
        var message = new Message(SdpCode.VPNConfig_Saver_onUpdate,
            "{\"networks\":[{\"id\":\"n1\",\"name\":\"Office\",\"isPublic\":false,\"attributes\":{\"splitTunnel\":{\"enabled\":true,\"attributes\":" +
            "{\"CIDR\":[\"10.0.0.0/8\"],\"cidrSharedObjects\":[\"192.168.0.0/16\"],\"exceptions\":[{\"cidr\":\"10.1.0.0/16\"}],\"exclusionMode\":true}}}}," +
            "{\"id\":\"p1\",\"name\":\"Frankfurt\",\"isPublic\":true,\"domainName\":\"fra.example\"}]}");
        var secret = new SessionSecretPair { AccessKey = "user", SecretKey = "secret" };

        var networks = new VpnNetworks(message.GetContent<SmbVpnConfigs>(), secret, "u1");

        var office = networks.Networks[0];
        Assert.True(office.IsPrivate);
        Assert.Equal(new[] { "10.0.0.0/8", "192.168.0.0/16" }, office.WireGuardConfig.SplitTunnelingDestinations);
        Assert.Equal(new[] { "10.1.0.0/16" }, office.OpenVPNConfig.SplitTunnelingCidrExceptions);
        Assert.True(office.OpenVPNConfig.SplitTunnelingExclusionMode);
        Assert.Equal("secret", office.OpenVPNConfig.VpnPassword);
        var gateway = networks.Networks[1];
        Assert.True(gateway.WireGuardConfig.IsPublicNetwork);
        Assert.False(gateway.SplitTunnelingEnabled);
        Assert.Equal("fra.example", gateway.OpenVPNConfig.DomainName);
    }
}
