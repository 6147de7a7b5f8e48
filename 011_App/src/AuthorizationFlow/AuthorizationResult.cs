namespace AuthorizationFlow
{
    /// <summary>
    /// The answer to IAuthorizationService.RequestDeviceCodeAsync; nothing built reads a member of
    /// it.
    /// </summary>
    public class AuthorizationResult
    {
    }
}
