namespace DorlaTor.Core.Ipc.Model
{
    /// <summary>Who turns the autorun entry on or off; logged with the change.</summary>
    public enum AutorunReason
    {
        Unknown = 0,
        ApplicationStart,
        BootInitialize,
        UserLogin,
        Update,
        Uninstall,
        Service,
        ServiceStart,
        TrayUi,
        FirstRunAutoConnectAndAppLaunch,
        ClientPlatformSettings,
        ChangedInSettings,
        AmAllowed,
        AlwaysOn,
        AlwaysOnChanged,
    }
}
