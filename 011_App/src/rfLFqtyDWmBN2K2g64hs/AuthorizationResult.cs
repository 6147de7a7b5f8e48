namespace rfLFqtyDWmBN2K2g64hs
{
    /// <summary>
    /// The answer to IAuthorizationService.RequestDeviceCodeAsync; nothing built reads a member of
    /// it.
    /// </summary>
    public class AuthorizationResult
    {
    }
}
