namespace App.Login;

/// <summary>
/// Outcome of restoring a stored SDP session at sign-in: not tried, restored (refreshed),
/// reused as it is (no refresh token), to be retried, to be discarded (refresh refused or session
/// expired), or failed.
/// </summary>
public enum SdpResolution
{
    NotAttempted,
    Restored,
    ReuseWithoutRefresh,
    Retry,
    Discard,
    Failed,
}
