namespace HardwareIdentity
{
    /// <summary>
    /// The machine identifiers the installation id is made from, read through SysIdUtils.dll.
    /// HardwareIdProvider implements it.
    /// </summary>
    public interface HardwareIdentityProvider
    {
        string GetInstallationId();

        string GetCpuId();

        string GetUuid();

        string GetBaseboardSerial();

        string GetBiosSerial();

        /// <summary>
        /// The inputs of the installation id, for the installation-id-inputs start event.
        /// </summary>
        object GetInstallationIdInputs();
    }
}
