namespace PreLogin;

/// <summary>
/// States of the pre-logon device authorization: idle, reading the tenant's information,
/// showing the device code, polling for the user's approval, or failed.
/// </summary>
public enum AuthState
{
    Idle,
    TenantInfo,
    DeviceCode,
    Polling,
    Error,
}
