/*
 * Callback contract for authorization outcomes: success gets a single value, failure gets a pair
 * and verification gets a triple.
 */
using PairValueModels;
using SingleValueModels;
using TripleValueModels;

namespace Authorization.Callbacks;

public interface IAuthorizationCallbacks
{
    void OnAuthorizationSuccess(ValueHolder result);

    void OnAuthorizationFailure(PairValueHolder failure);

    void OnAuthorizationVerificationReceived(TripleValueHolder verification);
}
