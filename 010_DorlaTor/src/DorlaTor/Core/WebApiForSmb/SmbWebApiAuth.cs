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

        /// <summary>
        /// The browser sign-in page of the current environment ("WebApi.Auth"). It calls the
        /// client back on schema://&lt;environment&gt; ("Auth0.CallbackHost"), the launch the
        /// running instance hands to its sign-in page.
        /// </summary>
        public static string BuildAuthUrlFromCurrentEnvironment(string schema)
        {
            string callbackUrl = schema + "://" + ConfigurationManager.AppSettings["Auth0.CallbackHost"];
            return AuthBaseUrl + "/login?redirect_uri=" + System.Uri.EscapeDataString(callbackUrl);
        }

        /// <summary>The sign-up page of the current environment.</summary>
        public static string BuildSignupUrl()
        {
            return AuthBaseUrl + "/signup";
        }

        private static string AuthBaseUrl => ConfigurationManager.AppSettings["WebApi.Auth"]?.TrimEnd('/');
    }
}
