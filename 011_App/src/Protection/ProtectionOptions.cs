namespace Protection
{
    /// <summary>
    /// The "malware protection" options of Protection/ProtectionSettings.cs; nothing built reads one
    /// of them.
    /// </summary>
    public class ProtectionOptions
    {
    }
}
