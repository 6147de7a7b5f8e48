using DorlaTor.Core.Sdp;

namespace DorlaTor.Core
{
    /// <summary>
    /// The device's SDP identity: its session, its client certificates and what the SDP is told
    /// about the agent. A concrete context decides how tokens are refreshed and when certificates
    /// are generated or loaded. It stands in 011 because its certificates do.
    /// </summary>
    public abstract class DeviceContext
    {
        public virtual Session SdpSession { get; set; }

        /// <summary>
        /// The device's client certificates; set once the context is configured for a tenant.
        /// </summary>
        public SdpCertificates Certificates { get; protected set; }

        /// <summary>
        /// The product name the SDP is told.
        /// </summary>
        public string AppName { get; protected set; }

        /// <summary>
        /// The platform-prefixed version the SDP is told.
        /// </summary>
        public string AppVersion { get; protected set; }

        /// <summary>
        /// The SWG engine's version, recorded at sign-in.
        /// </summary>
        public string FireflyVersion { get; set; }

        public abstract void CheckAndRefreshTokensIfExpired();

        public abstract CertificateUpdateResult CheckAndGenerateCertificates(string tenantId);

        public abstract CertificateUpdateResult CheckAndLoadCertificates(string tenantId);
    }
}
