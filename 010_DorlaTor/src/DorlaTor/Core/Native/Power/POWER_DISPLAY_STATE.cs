namespace DorlaTor.Core.Native.Power
{
    /// <summary>The console display state of a GUID_CONSOLE_DISPLAY_STATE power setting change.</summary>
    public enum POWER_DISPLAY_STATE : uint
    {
        POWER_DISPLAY_STATE_OFF = 0,
        POWER_DISPLAY_STATE_ON = 1,
        POWER_DISPLAY_STATE_DIMMED = 2,
    }
}
