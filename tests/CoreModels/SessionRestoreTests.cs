using System;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.Sdp;
using Newtonsoft.Json;
using Xunit;

namespace Tests.CoreModels;

public class SessionRestoreTests
{
    [Fact]
    public void ASavedSessionIsRestorableWhileItsRefreshTokenOrWithoutOneItsAccessTokenLasts()
    {
        var later = DateTime.UtcNow.AddHours(1);
        var earlier = DateTime.UtcNow.AddHours(-1);

        Assert.True(new Session { RefreshToken = "r", RefreshTokenExpirationUtc = later }.IsRestorable());
        Assert.False(new Session { RefreshToken = "r", RefreshTokenExpirationUtc = earlier, AccessTokenExpirationUtc = later }.IsRestorable());
        Assert.True(new Session { AccessTokenExpirationUtc = later }.IsRestorable());
        Assert.False(new Session { AccessTokenExpirationUtc = earlier, TcpTokenExpirationUtc = earlier }.IsRestorable());
    }

    [Fact]
    public void TheInstallersSsoConfigIsCompleteWithItsClientId()
    {
        var installer = JsonConvert.DeserializeObject<SsoConfig>("{\"client_id\":\"c1\",\"auth0_client_id\":\"a1\"}");

        Assert.True(installer.IsComplete());
        Assert.Equal("a1", installer.Auth0ClientId);
        Assert.False(JsonConvert.DeserializeObject<SsoConfig>("{\"auth0_client_id\":\"a1\"}").IsComplete());
    }
}
