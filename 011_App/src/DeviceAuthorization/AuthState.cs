namespace DeviceAuthorization
{
    /// <summary>
    /// The states of the device-flow authorization that the DeviceAuthState triggers move between.
    /// </summary>
    public enum AuthState
    {
        Idle,
        TenantInfo,
        DeviceCode,
        Polling,
        Error,
    }
}
