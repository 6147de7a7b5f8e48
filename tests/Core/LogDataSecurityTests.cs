using DorlaTor.Core.Security;
using Xunit;

namespace Tests.Core;

public class LogDataSecurityTests
{
    [Fact]
    public void SecretJsonFieldsAreMaskedAndTheRestKept()
    {
        string session = "{\"UserId\":\"u-1\",\"access_token\":\"abc\\\"def\",\"RefreshToken\": \"r-2\",\"password\":\"p\",\"TenantId\":\"t-9\"}";

        string logged = LogDataSecurity.RemoveSensitiveData(session);

        Assert.Equal("{\"UserId\":\"u-1\",\"access_token\":\"***\",\"RefreshToken\": \"***\",\"password\":\"***\",\"TenantId\":\"t-9\"}", logged);
    }

    [Fact]
    public void QueryValuesAndWebTokensInFreeTextAreMasked()
    {
        string message = "GET https://host.example/cb?state=s1&id_token=xyz&code=7 failed, bearer eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.c2ln";

        string logged = LogDataSecurity.RemoveSensitiveData(message);

        Assert.Equal("GET https://host.example/cb?state=s1&id_token=***&code=7 failed, bearer ***", logged);
        Assert.Null(LogDataSecurity.RemoveSensitiveData(null));
    }
}
