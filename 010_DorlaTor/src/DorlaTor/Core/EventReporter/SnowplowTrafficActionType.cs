namespace DorlaTor.Core.EventReporter
{
    /// <summary>
    /// The malware-protection action that a traffic event reports.
    /// </summary>
    public enum SnowplowTrafficActionType
    {
        MalwareVirusScan,
        MalwareProtectionNotResponding,
        MalwarePayloadBlocked,
        MalwareShadowCalculated,
        MalwareDeviceQueueFullSkip,
        MalwareDeviceQueueFullDrop,
    }
}
