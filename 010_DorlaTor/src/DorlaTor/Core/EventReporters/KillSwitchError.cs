namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// A kill switch step that failed.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum KillSwitchError
    {
        Enable,
        Disable,
        AddRules,
        RemoveRules,
    }
}
