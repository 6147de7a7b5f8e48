using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiForSmb;
using Newtonsoft.Json;
using Tests.Cli;
using Xunit;

namespace Tests.Agent.Vpn;

/// <summary>
/// The command-line client's network commands against the agent's own VpnServiceHost on the main
/// pipe.
/// </summary>
[Collection(nameof(CliCollection))]
public class NetworkCommandTests
{
    /// <summary>
    /// The networks of an SDP VPN configuration message (304), as SdpChannelCoordinator hands them
    /// to the VPN service.
    /// </summary>
    private static VpnNetworks SdpNetworks() => new VpnNetworks(
        JsonConvert.DeserializeObject<SmbVpnConfigs>(
            @"{""networks"":[{""id"":""n1"",""name"":""Office"",""isPublic"":false},{""id"":""p1"",""name"":""Frankfurt"",""isPublic"":true}]}"),
        new SessionSecretPair { AccessKey = "access", SecretKey = "secret" }, "user-1");

    [Fact]
    public async Task NetworkListShowsTheSdpNetworksPrivateThenPublic()
    {
        AgentVpn vpn = null;
        using var service = await CliTests.StartAgentAsync(null, invoker => (vpn = new AgentVpn(invoker)).Host);
        vpn.Host.UpdateVpnNetworks(SdpNetworks());

        string output = await CliTests.RunCliAsync("network", "list");

        Assert.Contains("Private Networks\n\tn1\tOffice\n\nPublic Networks\n\tp1\tFrankfurt\n", output.ReplaceLineEndings("\n"));
    }

    /// <summary>
    /// A connect waits for the SDP channel to open, which it doesn't here; `network disconnect`
    /// ends once the agent reports the tunnel down, and the wait went through no retries.
    /// </summary>
    [Fact]
    public async Task NetworkDisconnectEndsWhenTheAgentReportsTheTunnelDown()
    {
        AgentVpn vpn = null;
        using var service = await CliTests.StartAgentAsync(null, invoker => (vpn = new AgentVpn(invoker)).Host);
        vpn.Host.UpdateVpnNetworks(SdpNetworks());
        await vpn.Host.SelectNetwork(("n1", false));
        await vpn.Host.SelectProtocol(ProtocolType.WireGuard);
        var states = new List<VPNConnectionState>();
        vpn.Host.StateChanged += (_, change) => states.Add(change.NewState);
        await vpn.Host.ConnectVpnByUser();

        string output = await CliTests.RunCliAsync("network", "disconnect");

        Assert.Contains("Disconnecting...  done.", output);
        Assert.Equal(new[] { VPNConnectionState.Connecting, VPNConnectionState.Disconnecting, VPNConnectionState.Disconnected }, states);
    }
}
