/*
 * Holds eight mutable string values as a plain state container; each property reads and writes its
 * own private backing field without checks, so any value, null included, is stored as given.
 */
namespace DorlaTor.Service;

public class ServiceContextState
{
    /// <summary>
    /// Every backing field stays null until its property is set, because string fields default to
    /// null.
    /// </summary>
    private string deviceId;
    private string tenantId;
    private string originalTenantId;
    private string sessionUserSid;
    private string protectedSdpSession;
    private string installationId;
    private string lastKnownPublicIp;
    private string lastKnownPublicIpValidatedByVersion;
    public string DeviceId { get => deviceId; set => deviceId = value; }
    public string TenantId { get => tenantId; set => tenantId = value; }
    public string OriginalTenantId { get => originalTenantId; set => originalTenantId = value; }
    public string SessionUserSid { get => sessionUserSid; set => sessionUserSid = value; }
    public string ProtectedSdpSession { get => protectedSdpSession; set => protectedSdpSession = value; }
    public string InstallationId { get => installationId; set => installationId = value; }
    public string LastKnownPublicIp { get => lastKnownPublicIp; set => lastKnownPublicIp = value; }
    public string LastKnownPublicIpValidatedByVersion { get => lastKnownPublicIpValidatedByVersion; set => lastKnownPublicIpValidatedByVersion = value; }
}
