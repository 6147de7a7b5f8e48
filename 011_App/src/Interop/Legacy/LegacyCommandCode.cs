namespace Interop.Legacy
{
    /// <summary>
    /// The command code ILegacyComHost.SendCommand passes as a 32-bit unsigned value; no caller
    /// names a code, so none is listed.
    /// </summary>
    public enum LegacyCommandCode : uint
    {
    }
}
