using System.Security.Principal;

namespace UserAccess
{
    /// <summary>
    /// Whether the Windows policy turns off Run-key startup for the machine or the given user.
    /// StartupPolicyChecker implements it.
    /// </summary>
    public interface IUserAccessChecker
    {
        bool IsAccountAllowed(SecurityIdentifier userSid);
    }
}
