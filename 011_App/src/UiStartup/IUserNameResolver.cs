using System.Security.Principal;

namespace UserNameResolution
{
    /// <summary>
    /// Decides whether the UI is launched for the user who signed in and gives its launch
    /// arguments. UiStartupGate implements it.
    /// </summary>
    public interface IUserNameResolver
    {
        bool TryGetUserName(SecurityIdentifier logonUserSid, out string launchArgs);
    }
}
