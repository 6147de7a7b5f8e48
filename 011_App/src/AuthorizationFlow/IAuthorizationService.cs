/*
 * Declares an asynchronous authorization contract: request a device code for a named
 * authenticator, query pending state, validate by sid, refresh the session, and observe changes
 * through an event.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AuthorizationFlow
{
    public partial interface IAuthorizationService
    {
        event EventHandler<AuthorizationEventArgs> AuthorizationChanged;

        Task<AuthorizationResult> RequestDeviceCodeAsync(string authenticator);

        Task<bool> HasPendingAuthorizationAsync();

        Task<bool> ValidateTokenAsync([In] string sid);

        Task<bool> RefreshSessionAsync();
    }
}
