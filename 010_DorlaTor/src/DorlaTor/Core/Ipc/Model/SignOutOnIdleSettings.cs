namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// The tenant's sign-out-on-idle policy: whether the user is signed out after being idle, and after how long.
/// </summary>
public class SignOutOnIdleSettings
{
    public bool SignOutOnIdleEnabled { get; set; }

    public int IdleTimeoutMinutes { get; set; }
}
