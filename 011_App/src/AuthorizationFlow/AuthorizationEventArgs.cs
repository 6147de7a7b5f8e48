using System;

namespace AuthorizationFlow
{
    /// <summary>
    /// What IAuthorizationService.AuthorizationChanged hands its handlers; nothing built reads a
    /// member of it.
    /// </summary>
    public class AuthorizationEventArgs : EventArgs
    {
    }
}
