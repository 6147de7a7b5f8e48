using System;

namespace rfLFqtyDWmBN2K2g64hs
{
    /// <summary>
    /// What IAuthorizationService.AuthorizationChanged hands its handlers; nothing built reads a
    /// member of it.
    /// </summary>
    public class AuthorizationEventArgs : EventArgs
    {
    }
}
