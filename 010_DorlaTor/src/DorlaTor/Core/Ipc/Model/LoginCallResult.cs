namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Outcome of a login call.
/// </summary>
public class LoginCallResult
{
    public bool LoginSucceeded { get; set; }

    public bool NewSdpChannelOpened { get; set; }

    public bool IsPreLoginRestore { get; set; }
}
