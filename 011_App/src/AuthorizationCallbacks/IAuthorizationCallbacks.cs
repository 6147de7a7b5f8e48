
/*
 * Declares three callbacks, each taking its own argument type, for reporting authorization
 * success, failure, or a received verification.
 */
namespace AuthorizationCallbacks
{
    public interface IAuthorizationCallbacks
    {
        void OnAuthorizationSuccess(AuthorizationSuccessArgs response);

        void OnAuthorizationFailure(AuthorizationFailureArgs response);

        void OnAuthorizationVerificationReceived(AuthorizationVerificationArgs response);
    }
}
