using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DorlaTor.Device;
using Xunit;

namespace Tests.Agent.Subsystems
{
    /// <summary>
    /// The device certificate's renewal point. DeviceSessionContext's timer check compares it with
    /// the clock for the loaded client certificate; loading that certificate unprotects it with
    /// DPAPI (and the context's hardware id takes SysIdUtils.dll), which stop here, so the point
    /// itself is what runs.
    /// </summary>
    public class DeviceCertificateTests
    {
        [Fact]
        public void RenewalPointIsTheMiddleOfTheValidity()
        {
            using var key = RSA.Create(2048);
            var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=device", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 cert = request.CreateSelfSigned(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2030, 1, 31, 0, 0, 0, TimeSpan.Zero));

            // NotBefore and NotAfter read in local time; so does the point.
            Assert.Equal(new DateTime(2030, 1, 16, 0, 0, 0, DateTimeKind.Utc).ToLocalTime(), DeviceSessionContext.GetCertificateMidpoint(cert));
        }
    }
}
