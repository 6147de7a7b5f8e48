namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// Why the secure web gateway failed.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum SwgError
    {
        StartEngineFailed,
    }
}
