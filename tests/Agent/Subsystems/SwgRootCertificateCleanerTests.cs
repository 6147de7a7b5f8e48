using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SwgCertificateCleanup;
using Xunit;

namespace Tests.Agent.Subsystems
{
    /// <summary>
    /// Which WeldeVel SWG root certificates the cleaner removes from the root store.
    /// </summary>
    public class SwgRootCertificateCleanerTests
    {
        [Fact]
        public void NothingIsRemovedWhileTheActiveSubjectIsWeldeVelInOtherLetterCase()
        {
            using var key = RSA.Create(2048);
            var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=WeldeVel Harmony SASE", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var now = DateTime.UtcNow;
            using X509Certificate2 cert = request.CreateSelfSigned(now.AddDays(-1), now.AddDays(30));

            Assert.Empty(SwgRootCertificateCleaner.FindSupersededCertificates(new[] { cert }, "weldevel harmony sase", now));
        }
    }
}
