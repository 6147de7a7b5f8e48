/*
 * Checks a server's TLS certificate against the certificates pinned for it in TrustedWebServers.
 * IsTrustedAsync sends a GET request through a handler whose callback is
 * CustomCertificateValidation. The callback finds the entry whose address matches the request URI
 * and turns its PEM text into certificates through ParseCertificates. It then validates the
 * presented certificate against a custom root store made of the pinned CA certificates. When no
 * pinned self-signed root is present, it adds intermediates and the root taken from the TLS chain
 * the server sent.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using System.Linq;
using TrustedServers;

namespace ServerCertificateValidation
{
    public class TrustedServerClient : ITrustedWebServerProvider
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private List<TrustedWebServer> trustedWebServers;
        /// <summary>
        /// This list must be set before any request, because the validation callback reads it with
        /// FirstOrDefault.
        /// </summary>
        public List<TrustedWebServer> TrustedWebServers
        {
            get { return trustedWebServers; }
            set { trustedWebServers = value; }
        }

        public async Task<bool> IsTrustedAsync(string serverAddress, CancellationToken token)
        {
            using var handler = new HttpClientHandler();
            // This callback replaces the default validation, so its return value alone decides
            // whether the TLS handshake is accepted.
            handler.ServerCertificateCustomValidationCallback = CustomCertificateValidation;
            using var httpClient = new HttpClient(handler);
            // send GET request to server for testing the CERTIFICATE INSTALLED in the chain
            await httpClient.GetAsync(new UriBuilder(EnsureScheme(serverAddress)).Uri, token);

            // A rejected certificate makes GetAsync throw instead of reaching this line, as do
            // network errors and cancellation.
            return true;
        }

        private string EnsureScheme(string url)
        {
            if (!url.ToLower().StartsWith("https://") && !url.ToLower().StartsWith("http://"))
            {
                url = "https://" + url;
            }
            return url;
        }

        private void AddIssuersToTrustStore(X509Certificate2 cert, X509Chain chain)
        {
            // The search looks for the element whose Issuer equals cert's Subject, which is a
            // certificate that cert signed. Recursion therefore walks down the chain and stops at
            // the first non-CA element or a missing link.
            var issuer = chain.ChainElements.FirstOrDefault(x => x.Certificate.Issuer == cert.Subject);
            if (issuer != null)
            {
                var basicConstraint = issuer?.Certificate.Extensions.FirstOrDefault(x => x.Oid.Value == "2.5.29.19") as X509BasicConstraintsExtension;
                if (basicConstraint?.CertificateAuthority == true)
                {
                    chain.ChainPolicy.ExtraStore.Add(issuer.Certificate);
                    AddIssuersToTrustStore(issuer.Certificate, chain);
                }
            }
        }

        private bool CustomCertificateValidation(HttpRequestMessage request, X509Certificate2? cert, X509Chain? chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Chain errors are masked out because the chain is rebuilt below against the pinned
            // roots. Example: ChainErrors alone passes this check, but NameMismatch|ChainErrors is
            // rejected.
            if ((errors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != System.Net.Security.SslPolicyErrors.None)
            {
                logger.Warn($"Certificate policy errors reported: {errors}, returning false. Request: {request.RequestUri}");
                return false;
            }
            var trustedWebServer = TrustedWebServers.FirstOrDefault(x => request.RequestUri == new UriBuilder(EnsureScheme(x.WebServer)).Uri || request.RequestUri == new UriBuilder(EnsureScheme("www." + x.WebServer)).Uri);
            List<X509Certificate2>? certificates = ParseCertificates(trustedWebServer)?.Select(x => new X509Certificate2(x))?.ToList();
            if (certificates == null || certificates.Count == 0)
            {
                logger.Warn($"No valid certificates were found during custom validation, returning false. Request: {request.RequestUri}");
                return false;
            }
            for (int i = 0; i < chain.ChainElements.Count; i++)
            {
                logger.Debug($"Certificate #{i} from TLS certificate chain: subject:{chain.ChainElements[i].Certificate.Subject} issuer:{chain.ChainElements[i].Certificate.Issuer}");
            }

            // STEP 1) ADD Trusted certificates in Chain 
            bool foundROOT = false;
            // This holds the issuer name of the last pinned certificate, which Step 2 searches the
            // TLS chain for.
            string issuerOfTheChainItself = String.Empty;
            // With CustomRootTrust, only certificates in CustomTrustStore act as anchors. Both
            // stores are emptied so that only what this method adds is used.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Clear();
            chain.ChainPolicy.ExtraStore.Clear();
            foreach (var certificate in certificates) // Add Trusted Public CAs
            {
                bool isCA = false;
                foreach (var x in certificate.Extensions)
                {
                    if (x.Oid.Value == "2.5.29.19")
                    {
                        isCA = ((X509BasicConstraintsExtension)x).CertificateAuthority;
                        break;
                    }
                }
                if (isCA)
                {
                    // adding only trusted certificate, which are recieved through webapi
                    if (certificate.Subject == certificate.Issuer)
                    {
                        foundROOT = true;
                    }
                    else
                    {
                        // A pinned intermediate must be the direct issuer of the server
                        // certificate, otherwise the validation fails at once.
                        issuerOfTheChainItself = certificate.Issuer;
                        if (certificate.Subject != cert.Issuer)
                        {
                            return false;
                        }
                    }
                    logger.Debug($"Valid CA certificate from SDP: subject:{certificate.Subject} issuer:{certificate.Issuer} CA:{isCA} Root:{foundROOT}");
                    chain.ChainPolicy.CustomTrustStore.Add(certificate);
                    // foundROOT is never reset, so once a pinned root has been seen, later pinned
                    // intermediates skip this walk and Step 2 is skipped.
                    if (!foundROOT)
                    {
                        AddIssuersToTrustStore(certificate, chain);
                    }
                }
                else
                {
                    // A pinned non-CA certificate must be exactly the server certificate. It goes
                    // into ExtraStore, which supplies chain elements but not trust anchors.
                    if (certificate.Thumbprint != cert.Thumbprint)
                    {
                        logger.Debug($"Leaf certificate Thumbprint doesn't match with server certificate subject:{certificate.Subject} issuer:{certificate.Issuer} CA:{isCA}\"");
                        return false;
                    }
                    logger.Debug($"Valid leaf certificate from SDP: subject:{certificate.Subject} issuer:{certificate.Issuer} CA:{isCA}");
                    chain.ChainPolicy.ExtraStore.Add(certificate);
                    issuerOfTheChainItself = certificate.Issuer;
                }
            }
            // STEP 2) ADD Root CA and missing intermediate certificates from the TLS chain
            if (!foundROOT)
            {
                // Example: if the pinned I1 is issued by I2, which is issued by R, the loop trusts
                // I2 and moves the tracked issuer to R. It then adds the self-signed R, because
                // the elements run from leaf toward root.
                logger.Debug("ROOT CA was not found, step 2 required: analyzing TLS certificate chain elements...");
                foreach (var certificate in chain.ChainElements.Select(x => x.Certificate))
                {
                    bool isCA = false;
                    foreach (var x in certificate.Extensions)
                    {
                        if (x.Oid.Value == "2.5.29.19")
                        {
                            // Here isCA is true only for a self-signed CA. Any other element that
                            // has basic constraints and whose subject equals the tracked issuer is
                            // trusted, and elements without the extension are skipped.
                            isCA = ((X509BasicConstraintsExtension)x).CertificateAuthority && certificate.Subject == certificate.Issuer;
                            if (!isCA && certificate.Subject == issuerOfTheChainItself)
                            {
                                logger.Debug($"Add extra intermediate cert from the chain, reasigning interm issuer: subject:{certificate.Subject} issuer:{certificate.Issuer} CA:{isCA}");
                                chain.ChainPolicy.CustomTrustStore.Add(certificate);  // add extra intermediate cert, which issued the certificate from SDP 
                                issuerOfTheChainItself = certificate.Issuer;     // reassigning issuer for the next iteration
                            }
                            break;
                        }
                    }
                    if (isCA)  // this certificate is CA
                    {
                        // adding Root certificate from TLS chain
                        if (!String.IsNullOrEmpty(issuerOfTheChainItself) && issuerOfTheChainItself == certificate.Subject)
                        {
                            logger.Debug("Adding Root CA additionaly to lead/intermediate to make the chain valid. subject:" + certificate.Subject + " issuer:" + certificate.Issuer);
                            chain.ChainPolicy.CustomTrustStore.Add(certificate);
                        }
                        else
                        {
                            logger.Debug("We don't add Root CA because condition doesn't match. Expected issuer: " + issuerOfTheChainItself + " Certificate subject:" + certificate.Subject);
                        }
                    }
                }
            }
            var chain1 = new X509Chain();
            chain1.ChainPolicy = chain.ChainPolicy;
            chain1.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            // The result of building cert under the rebuilt policy is the callback's verdict.
            var result = chain1.Build(cert);
            logger.Debug($"Final result of certificate chain build {result}. status: {chain.ChainStatus.FirstOrDefault().Status}");
            return result;
        }

        private List<byte[]>? ParseCertificates(TrustedWebServer server)
        {
            if (server == null)
            {
                logger.Warn("Trusted Web Server cannot be null!");
                return null;
            }
            // Removes CRLF, splits on the END marker, drops empty pieces and strips the BEGIN
            // marker, then base64-decodes each piece into DER bytes. Two PEM blocks give two
            // arrays. A FormatException from bad base64 is not caught here.
            return server.Certificate.Replace("\r\n", "").Split("-----END CERTIFICATE-----").Where(x => !string.IsNullOrEmpty(x)).Select(x => Convert.FromBase64String(x.Replace("-----BEGIN CERTIFICATE-----", ""))).ToList();
        }
    }
}
