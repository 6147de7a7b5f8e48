using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Sdp;
using Xunit;

namespace Tests.DesktopClient;

public class ClientSettingsTests
{
    [Theory]
    [InlineData(true, "2.0.0", true)]
    [InlineData(true, "1.5.0", false)]
    [InlineData(false, "2.0.0", false)]
    public void ForcedUpgradeNeedsTheForcedFlagAndAnotherRolledOutVersion(bool forced, string latest, bool expected)
    {
        var profile = new UserProfile { ForcedUpdate = new UserProfileSetting<bool> { Value = forced } };
        var appConfig = new SdpAppConfig { LatestVersion = latest };

        Assert.Equal(expected, profile.ForcedUpgrageRequired(appConfig, new System.Version("1.5.0.3")));
    }

    [Fact]
    public void RuntimeSettingsKeepOnlyTheResolversThatAreSet()
    {
        var appConfig = new SdpAppConfig { PrimaryNetworkIpResolver = " ", SecondaryNetworkIpResolver = "10.0.0.53", OpenVpnConfigTemplate = "t" };

        var settings = ServiceRuntimeSettings.FromAppConfig(appConfig);

        Assert.Equal(new[] { "10.0.0.53" }, settings.NetworkDomainNameResolvers);
        Assert.Equal("t", settings.OpenVpnConfigTemplate);
    }
}
