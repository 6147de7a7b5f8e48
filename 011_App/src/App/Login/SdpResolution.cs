namespace App.Login
{
    /// <summary>
    /// The outcome of restoring the saved SDP session at sign-in.
    /// </summary>
    public enum SdpResolution
    {
        NotAttempted,
        Restored,
        ReuseWithoutRefresh,
        Retry,
        Discard,
        RefreshFailed,
        Failed,
    }
}
