namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Login state pushed to clients and returned by ILoginSvc.GetLoginStatus.
/// </summary>
public class LoginState
{
    public LoginStatus Status { get; set; }

    public LoginType LoginType { get; set; }

    public string UserName { get; set; }

    public string TenantId { get; set; }

    public string ProgressMessage { get; set; }

    public bool SwgEnabled { get; set; }

    /// <summary>
    /// Null while no device posture check has produced a result.
    /// </summary>
    public bool? DpcCheckSucceeded { get; set; }

    public string WF_State { get; set; }

    public string MP_State { get; set; }

    /// <summary>
    /// The Windows SID of the signed-in user.
    /// </summary>
    public string Sid { get; set; }

    /// <summary>
    /// The environment the sign-in was made in.
    /// </summary>
    public string Environment { get; set; }

    public string SessionToken { get; set; }
}
