using DorlaTor.Core;
using DorlaTor.Core.Http;
using Xunit;

namespace Tests.DesktopClient;

public class SignInCallbackTests
{
    [Fact]
    public void CallbackParametersComeFromQueryAndFragmentTheFragmentWinning()
    {
        string url = Constants.CurrentSchema + "://eu.example.com/?tokenType=id&id_token=old#id_token=new";

        var parameters = AuthUrlParser.ParseAndValidate(url);

        Assert.Equal("id", parameters.Get("tokenType"));
        Assert.Equal("new", parameters.Get("id_token"));
    }

    [Theory]
    [InlineData("https://eu.example.com/?id_token=x")]
    [InlineData("not a url")]
    public void ACallbackOffTheUiSchemesIsRefused(string url)
    {
        Assert.Throws<System.ArgumentException>(() => AuthUrlParser.ParseAndValidate(url));
    }

    [Theory]
    [InlineData("eu.example.cn", "eu.example.com", true)]
    [InlineData("eu.example.cn", "us.example.com", false)]
    [InlineData("eu.example.com", "eu.example.com", false)]
    public void OnlyTheChinaSiteOfTheCurrentEnvironmentIsAdopted(string callbackHost, string currentEnvironment, bool expected)
    {
        Assert.Equal(expected, ChinaCallbackEnvironmentGate.ShouldAdopt(callbackHost, currentEnvironment));
    }
}
