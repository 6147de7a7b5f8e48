using System.Net;
using NetworkChecks;
using Routing;
using Tests.Agent.Subsystems;
using Xunit;

namespace Tests.Agent.Vpn;

/// <summary>
/// The tunnel's route table (Routing.RouteTable) over a recorder of the network checker that its
/// route entries ask for each route operation.
/// </summary>
public class RouteTableTests
{
    [Fact]
    public void RemovingATrackedRouteRemovesItAndStopsTrackingIt()
    {
        var (checker, recorder) = Recorder<INetworkChecker>.Create();
        // A route entry adds its route through MatchesSubnet and removes it through
        // IsPrivateAddress; both succeed here, an update (IsInSameNetwork) does not.
        recorder.Answers[nameof(INetworkChecker.MatchesSubnet)] = _ => true;
        recorder.Answers[nameof(INetworkChecker.IsPrivateAddress)] = _ => true;
        var table = new RouteTable(checker);
        var address = IPAddress.Parse("10.20.30.40");
        var mask = IPAddress.Parse("255.255.255.255");
        Assert.True(table.AddRoute(address, mask));

        Assert.True(table.RemoveRoute(address, mask));

        Assert.Empty(table.Addresses);
        Assert.Single(recorder.Of(nameof(INetworkChecker.IsPrivateAddress)));
    }
}
