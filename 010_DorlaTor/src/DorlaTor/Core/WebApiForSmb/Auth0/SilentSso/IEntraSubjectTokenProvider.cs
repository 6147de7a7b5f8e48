using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.Core.WebApiForSmb.Auth0.SilentSso
{
    /// <summary>
    /// Acquires the identity-provider token of the user signed in to Windows, which silent SSO
    /// exchanges for a sign-in.
    /// </summary>
    public interface IEntraSubjectTokenProvider
    {
        Task<EntraTokenResult> AcquireSubjectTokenAsync(string ssoClientId, bool allowInteractive, CancellationToken cancellationToken);
    }

    public enum EntraTokenOutcome
    {
        Acquired,
        // The Windows user has no account at the identity provider.
        NotIdpUser,
        Failed,
    }

    public class EntraTokenResult
    {
        public EntraTokenOutcome Outcome { get; set; }

        public string Token { get; set; }
    }
}
