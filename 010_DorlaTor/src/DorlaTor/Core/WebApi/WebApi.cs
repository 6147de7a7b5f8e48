using DorlaTor.Core.WebApiForSmb;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// The backend web API: the static state shared by the agent's parts (the application
    /// configuration, the current user and device, the agent-configuration endpoint) and the
    /// factory of the clients. The backend's address comes from the configuration
    /// ("WebApi.Host"), read each time a client is made.
    /// </summary>
    public abstract class WebApi
    {
        public static IAppConfig AppConfig { get; set; }

        public static IWebApiUser CurrentUser { get; set; } = new UnauthenticatedUser();

        public static string DeviceId { get; set; }

        public static string UserId { get; set; }

        public static string AgentConfigEndpointUrl { get; set; }

        public static int AgentConfigCheckInterval { get; set; }

        // The SMB web API is the only backend API this client speaks.
        public static bool IsSmbWebApiUsed => true;

        /// <param name="eventReportingService">The caller's event reporting service; the client
        /// reports nothing itself, so it is accepted and not kept.</param>
        public static SmbWebApiClient NewSmbWebApiClient(object eventReportingService = null)
        {
            return new SmbWebApiClient(ConfigurationManager.AppSettings["WebApi.Host"]);
        }

        public static WebApi NewApiClient()
        {
            return NewSmbWebApiClient();
        }

        /// <summary>
        /// Ends the backend session that the auth's token belongs to. False when the backend
        /// refused or could not be reached.
        /// </summary>
        public abstract bool Logout(SmbWebApiAuth auth);
    }
}
