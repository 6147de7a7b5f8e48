/*
 * Exposes the static AuthUrlParser.ParseAndValidate through an interface and returns its result
 * unchanged.
 */
using System.Collections.Specialized;
using DorlaTor.Core.Http;

namespace DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers;

public class AuthUrlParserWrapper : IAuthUrlParserWrapper
{
    public NameValueCollection ParseAndValidate(string url)
    {
        return AuthUrlParser.ParseAndValidate(url);
    }
}
