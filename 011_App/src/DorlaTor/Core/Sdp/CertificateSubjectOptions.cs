using System.Security.Cryptography.X509Certificates;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// What the device's certificate request names: the installation (CN), its tenant (O), the
    /// country the device is in (C, two letters) and its IANA time zone (L).
    /// </summary>
    public class CertificateSubjectOptions
    {
        private CertificateSubjectOptions(string tenantId, string installationId, string countryCode, string timeZone)
        {
            TenantId = tenantId;
            InstallationId = installationId;
            CountryCode = countryCode;
            TimeZone = timeZone;
        }

        public string TenantId { get; }

        public string InstallationId { get; }

        public string CountryCode { get; }

        public string TimeZone { get; }

        public static CertificateSubjectOptions Create(string tenantId, string installationId, string countryCode, string timeZone)
        {
            return new CertificateSubjectOptions(tenantId, installationId, countryCode, timeZone);
        }

        /// <summary>
        /// The subject of the certificate request; a value that is not known is left out.
        /// </summary>
        public X500DistinguishedName ToDistinguishedName()
        {
            var builder = new X500DistinguishedNameBuilder();
            if (!string.IsNullOrEmpty(InstallationId))
                builder.AddCommonName(InstallationId);
            if (!string.IsNullOrEmpty(TenantId))
                builder.AddOrganizationName(TenantId);
            if (!string.IsNullOrEmpty(CountryCode))
                builder.AddCountryOrRegion(CountryCode);
            if (!string.IsNullOrEmpty(TimeZone))
                builder.AddLocalityName(TimeZone);
            return builder.Build();
        }
    }
}
