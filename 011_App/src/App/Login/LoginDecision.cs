namespace App.Login;

/// <summary>
/// What an automatic sign-in does about the device's recorded owner: the caller already owns it,
/// proceed (re-associating the device with the caller), refuse because switching users is
/// disabled, or skip and wait for an interactive sign-in.
/// </summary>
public enum LoginDecision
{
    SameUser,
    Proceed,
    SwitchRejected,
    Skip,
}
