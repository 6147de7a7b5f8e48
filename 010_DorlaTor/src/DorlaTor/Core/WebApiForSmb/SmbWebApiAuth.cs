namespace DorlaTor.Core.WebApiForSmb
{
    /// <summary>
    /// What authorizes a call to the SMB web API: the bearer token (an identity token when a
    /// session is created, the session's access token afterwards), the tenant and, where the call
    /// concerns them, the user and the device.
    /// </summary>
    public class SmbWebApiAuth
    {
        public SmbWebApiAuth(string token, string tenantId, string userName = null, string deviceId = null)
        {
            Token = token;
            TenantId = tenantId;
            UserName = userName;
            DeviceId = deviceId;
        }

        public string Token { get; }

        public string TenantId { get; }

        public string UserName { get; }

        public string DeviceId { get; }
    }
}
