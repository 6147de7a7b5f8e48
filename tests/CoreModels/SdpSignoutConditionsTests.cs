using System;
using DorlaTor.Core.Sdp;
using Xunit;

namespace Tests.CoreModels;

public class SdpSignoutConditionsTests
{
    [Fact]
    public void ASessionTimeoutSignsOutButIsRenewableWhileTheRefreshTokenLasts()
    {
        var timeout = new Message(SdpCode.Event_Session_onTimeout, "{}");
        var renewable = new Session { RefreshToken = "r", RefreshTokenExpirationUtc = DateTime.UtcNow.AddHours(1) };
        var spent = new Session { RefreshToken = "r", RefreshTokenExpirationUtc = DateTime.UtcNow.AddHours(-1) };

        Assert.True(SdpSignoutConditions.CausesSignOut(timeout, out var notification));
        Assert.Equal(SdpSignoutConditions.SessionTimeoutCause, notification.Cause);
        Assert.True(SdpSignoutConditions.IsRenewableSessionExpiry(timeout, renewable));
        Assert.False(SdpSignoutConditions.IsRenewableSessionExpiry(timeout, spent));
    }

    [Fact]
    public void AChannelErrorSignsOutAndAMissingChinaLicenseIsRecognised()
    {
        var licenseMissing = new Message(SdpCode.Event_ChannelError_OnUpdate, "{\"message\":\"ERR_LICENSE_MISSING\"}");
        var refused = new SdpChannelEventException(licenseMissing, "refused");

        Assert.True(SdpSignoutConditions.CausesSignOut(refused, out _));
        Assert.True(SdpSignoutConditions.IsChinaLicenseMissing(licenseMissing));
        Assert.False(SdpSignoutConditions.CausesSignOut(new Message(SdpCode.GlobalConfig_onUpdate, "{}"), out _));
    }
}
