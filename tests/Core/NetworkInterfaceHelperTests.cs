using System.Net;
using System.Net.NetworkInformation;
using DorlaTor.Core;
using Xunit;

namespace Tests.Core;

public class NetworkInterfaceHelperTests
{
    [Fact]
    public void AnAdapterMatchesItsCachedIndexAddressAndNoOtherOne()
    {
        INetworkAdapter loopback = NetworkInterfaceHelper.GetAllInterfaces(a => a.InterfaceType == NetworkInterfaceType.Loopback).First();
        Assert.True(NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(loopback, out int index));

        Assert.True(NetworkInterfaceHelper.MatchesPartialConfig(loopback, IPAddress.Loopback, null, index));
        Assert.False(NetworkInterfaceHelper.MatchesPartialConfig(loopback, IPAddress.Parse("10.1.2.3"), null, index));
        Assert.False(NetworkInterfaceHelper.MatchesPartialConfig(loopback, IPAddress.Loopback, null, index + 1));
        Assert.Equal(IPAddress.Parse("255.255.240.0"), NetworkInterfaceHelper.NetmaskValueToIPAddress(20));
    }
}
