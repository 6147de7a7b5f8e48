namespace WindowsServiceHost;

/// <summary>
/// Switches fixed when the service is built. Like the IPC caller verification bypass, stopping the
/// service through the control manager is allowed only in DEBUG or LOCAL_DEV_BUILD builds; a
/// release build is stopped through ServiceStopHandler's signal (the stop verb).
/// </summary>
internal static class BuildTimeFlags
{
#if DEBUG || LOCAL_DEV_BUILD
    public const bool AllowToStopService = true;
#else
    public const bool AllowToStopService = false;
#endif
}
