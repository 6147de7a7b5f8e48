namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// State of the secure web gateway's root certificate on this machine.
/// </summary>
public enum SwgCertificateStatus
{
    OK,
    MISSING,
    EXPIRED,

    // The same states under the names the service uses.
    Present = OK,
    Absent = MISSING,
    Expired = EXPIRED,
}
