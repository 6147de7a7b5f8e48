/*
 * Checks whether a server can be reached over HTTPS, with the TLS trust decision based on
 * certificates pinned for each trusted web server. CheckServerReachableAsync normalizes the
 * address, sends a GET request and passes each handshake to ValidateServerCertificate. That
 * callback finds the matching TrustedWebServer and decodes its PEM text through
 * GetTrustedCertificates. It then fills the chain policy's custom trust and extra stores, walking
 * issuers with AddIssuedCertificatesToTrustStore or walking the presented chain. The verdict comes
 * from building a new chain under that custom-root policy. TrustedWebServers must be set before
 * any request, because the callback reads it directly.
 */
using NLog;
using DorlaTor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace ServerConnectivity
{
    public class TrustedServerClient : ServerConnectivity.NetworkSettingsStore
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        private List<TrustedWebServer> trustedWebServers;

        public List<TrustedWebServer> TrustedWebServers
        {
            get
            {
                return trustedWebServers;
            }
            set
            {
                trustedWebServers = value;
            }
        }

        /// <summary>
        /// Returns true as soon as any HTTP response arrives, whatever its status code. A failed
        /// connection, a rejected certificate or a cancelled token surfaces as an exception, not as
        /// false.
        /// </summary>
        public async Task<bool> CheckServerReachableAsync(string serverAddress, CancellationToken token)
        {
            using (HttpClientHandler handler = new HttpClientHandler())
            {
                // With this callback set, ValidateServerCertificate's return value decides
                // acceptance. The platform's own findings reach it only through its errors
                // argument.
                handler.ServerCertificateCustomValidationCallback = ValidateServerCertificate;
                using (HttpClient httpClient = new HttpClient(handler))
                {
                    _ = await httpClient.GetAsync(new UriBuilder(NormalizeUrl(serverAddress)).Uri, token);
                    return true;
                }
            }
        }

        private string NormalizeUrl(string address)
        {
            if (!address.ToLower().StartsWith("https://") && !address.ToLower().StartsWith("http://"))
            {
                address = "https://" + address;
            }
            return address;
        }

        /// <summary>
        /// Finds the first chain element whose issuer equals the given certificate's subject,
        /// meaning one it signed. If basic constraints mark that element as a CA, it is trusted and
        /// the walk recurses from it. The walk stops at the first non-CA child, so the leaf is
        /// never added here.
        /// </summary>
        private void AddIssuedCertificatesToTrustStore(X509Certificate2 certificate, X509Chain chain)
        {
            X509ChainElement x509ChainElement = chain.ChainElements.FirstOrDefault((X509ChainElement x) => x.Certificate.Issuer == certificate.Subject);
            if (x509ChainElement != null && (x509ChainElement?.Certificate.Extensions.FirstOrDefault((X509Extension x) => x.Oid.Value == "2.5.29.19") as X509BasicConstraintsExtension)?.CertificateAuthority == true)
            {
                chain.ChainPolicy.CustomTrustStore.Add(x509ChainElement.Certificate);
                AddIssuedCertificatesToTrustStore(x509ChainElement.Certificate, chain);
            }
        }

        private bool ValidateServerCertificate(HttpRequestMessage request, X509Certificate2 serverCertificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            List<byte[]> trustedCertificateBytes = GetTrustedCertificates(TrustedWebServers.FirstOrDefault((TrustedWebServer x) => request.RequestUri == new UriBuilder(NormalizeUrl(x.WebServer)).Uri || request.RequestUri == new UriBuilder(NormalizeUrl("www." + x.WebServer)).Uri));
            List<X509Certificate2> trustedCertificates = trustedCertificateBytes?.Select((byte[] x) => new X509Certificate2(x)).ToList();
            // Name mismatches and missing certificates are rejected up front. Untrusted-root and
            // chain errors are not checked here, because the custom chain built below decides
            // them.
            if ((errors & (System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch | System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
            {
                Logger.Warn($"Server certificate is missing or does not match the host name, returning false. Request: {request.RequestUri}");
                return false;
            }
            // Reached when no server matched, or when the matched server's pinned text yielded no
            // certificates.
            if (trustedCertificates == null || trustedCertificates.Count == 0)
            {
                Logger.Warn($"No valid certificates were found during custom validation, returning false. Request: {request.RequestUri}");
                return false;
            }
            for (int i = 0; i < chain.ChainElements.Count; i++)
            {
                Logger.Trace($"Certificate #{i} from TLS certificate chain: subject:{chain.ChainElements[i].Certificate.Subject} issuer:{chain.ChainElements[i].Certificate.Issuer}");
            }
            bool hasPinnedRoot = false;
            // expectedIssuer holds the subject name that the next admitted certificate must carry.
            // This lets intermediates from the presented chain be trusted only in issuing order.
            string expectedIssuer = string.Empty;
            // The handshake's chain policy is cleared and reused, so only pinned certificates and
            // those admitted below act as anchors or extra certificates.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Clear();
            chain.ChainPolicy.ExtraStore.Clear();
            foreach (X509Certificate2 trustedCertificate in trustedCertificates)
            {
                bool isCertificateAuthority = false;
                X509ExtensionCollection extensions = trustedCertificate.Extensions;
                foreach (X509Extension x509Extension in extensions)
                {
                    if (x509Extension.Oid.Value == "2.5.29.19")
                    {
                        isCertificateAuthority = ((X509BasicConstraintsExtension)x509Extension).CertificateAuthority;
                        break;
                    }
                }
                // A pinned self-signed CA marks the root as pinned. A pinned intermediate must be
                // the direct issuer of the server certificate, or the connection is refused at
                // once.
                if (isCertificateAuthority)
                {
                    if (trustedCertificate.Subject == trustedCertificate.Issuer)
                    {
                        hasPinnedRoot = true;
                    }
                    else
                    {
                        expectedIssuer = trustedCertificate.Issuer;
                        if (trustedCertificate.Subject != serverCertificate.Issuer)
                        {
                            return false;
                        }
                    }
                    Logger.Trace($"Valid CA certificate from SDP: subject:{trustedCertificate.Subject} issuer:{trustedCertificate.Issuer} CA:{isCertificateAuthority} Root:{hasPinnedRoot}");
                    chain.ChainPolicy.CustomTrustStore.Add(trustedCertificate);
                    // hasPinnedRoot is not reset inside the loop, so once a self-signed root has
                    // been seen, later CA entries skip the downward walk.
                    if (!hasPinnedRoot)
                    {
                        AddIssuedCertificatesToTrustStore(trustedCertificate, chain);
                    }
                    continue;
                }
                // A non-CA entry is a pinned leaf and must be the exact certificate the server
                // presented, compared by thumbprint. A match goes to the extra store as a building
                // aid, not as an anchor.
                if (trustedCertificate.Thumbprint != serverCertificate.Thumbprint)
                {
                    Logger.Warn($"Leaf certificate Thumbprint doesn't match with server certificate subject:{trustedCertificate.Subject} issuer:{trustedCertificate.Issuer} CA:{isCertificateAuthority}\"");
                    return false;
                }
                Logger.Trace($"Valid leaf certificate from SDP: subject:{trustedCertificate.Subject} issuer:{trustedCertificate.Issuer} CA:{isCertificateAuthority}");
                chain.ChainPolicy.ExtraStore.Add(trustedCertificate);
                expectedIssuer = trustedCertificate.Issuer;
            }
            // Without a pinned root, the presented chain is walked from the leaf upward. Each CA
            // whose subject equals expectedIssuer is trusted and moves expectedIssuer one level
            // up. For example, if the leaf is issued by I1 and I1 by R, then I1 is trusted,
            // expectedIssuer becomes R, and the self-signed R is trusted too.
            if (!hasPinnedRoot)
            {
                Logger.Trace("ROOT CA was not found, step 2 required: analyzing TLS certificate chain elements...");
                foreach (X509Certificate2 chainCertificate in chain.ChainElements.Select((X509ChainElement x) => x.Certificate))
                {
                    bool isSelfSignedRoot = false;
                    X509ExtensionCollection extensions = chainCertificate.Extensions;
                    foreach (X509Extension chainExtension in extensions)
                    {
                        if (chainExtension.Oid.Value == "2.5.29.19")
                        {
                            isSelfSignedRoot = ((X509BasicConstraintsExtension)chainExtension).CertificateAuthority && chainCertificate.Subject == chainCertificate.Issuer;
                            if (isSelfSignedRoot || !(chainCertificate.Subject == expectedIssuer))
                            {
                                break;
                            }
                            Logger.Trace($"Add extra intermediate cert from the chain, reasigning interm issuer: subject:{chainCertificate.Subject} issuer:{chainCertificate.Issuer} CA:{isSelfSignedRoot}");
                            chain.ChainPolicy.CustomTrustStore.Add(chainCertificate);
                            expectedIssuer = chainCertificate.Issuer;
                            break;
                        }
                    }
                    if (isSelfSignedRoot)
                    {
                        // A self-signed root is admitted only if it is the expected issuer, or if
                        // nothing set expectedIssuer.
                        if (string.IsNullOrEmpty(expectedIssuer) || expectedIssuer == chainCertificate.Subject)
                        {
                            Logger.Trace("Adding Root CA additionaly to lead/intermediate to make the chain valid. subject:" + chainCertificate.Subject + " issuer:" + chainCertificate.Issuer);
                            chain.ChainPolicy.CustomTrustStore.Add(chainCertificate);
                        }
                        else
                        {
                            Logger.Trace("We don't add Root CA because condition doesn't match. Expected issuer: " + expectedIssuer + " Certificate subject:" + chainCertificate.Subject);
                        }
                    }
                }
            }
            // A new chain shares the prepared policy, and its Build result is the callback's final
            // answer.
            X509Chain customChain = new X509Chain
            {
                ChainPolicy = chain.ChainPolicy
            };
            customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            bool isChainValid = customChain.Build(serverCertificate);
            Logger.Info($"Final result of certificate chain build {isChainValid}. status: {chain.ChainStatus.FirstOrDefault().Status}");
            return isChainValid;
        }

        private List<byte[]> GetTrustedCertificates(TrustedWebServer server)
        {
            // A null return makes the caller log no valid certificates and reject the handshake.
            if (server == null)
            {
                Logger.Warn("Trusted Web Server cannot be null!");
                return null;
            }
            // The pinned text holds concatenated PEM blocks; splitting on the end marker and
            // stripping the begin marker leaves base64 bodies. Empty or whitespace-only pieces are
            // skipped so trailing text after the last block is not decoded.
            return (from x in server.Certificate.Replace("\r\n", "").Split("-----END CERTIFICATE-----")
              where !string.IsNullOrWhiteSpace(x)
              select x).ToList().Select((string x) => Convert.FromBase64String(x.Replace("-----BEGIN CERTIFICATE-----", ""))).ToList();
        }
    }
}
