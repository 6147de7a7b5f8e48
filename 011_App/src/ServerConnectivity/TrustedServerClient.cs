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

        public async Task<bool> CheckServerReachableAsync(string serverAddress, CancellationToken token)
        {
            using (HttpClientHandler handler = new HttpClientHandler())
            {
                handler.ServerCertificateCustomValidationCallback = ValidateServerCertificate;
                using (HttpClient httpClient = new HttpClient(handler))
                {
                    // The response status is not inspected; any completed response counts as
                    // reachable, while a rejected certificate surfaces as an exception.
                    _ = await httpClient.GetAsync(new UriBuilder(NormalizeUrl(serverAddress)).Uri, token);
                    return true;
                }
            }
        }

        private string NormalizeUrl(string address)
        {
            // Addresses without a scheme default to https so certificate validation always applies
            // to them.
            if (!address.ToLower().StartsWith("https://") && !address.ToLower().StartsWith("http://"))
            {
                address = "https://" + address;
            }
            return address;
        }

        private void AddIssuedCertificatesToTrustStore(X509Certificate2 certificate, X509Chain chain)
        {
            // Walks upward from the given certificate: finds the presented chain element it
            // issued, trusts it if that element is a CA, and recurses on it. The walk stops at the
            // first non-CA or missing link.
            X509ChainElement x509ChainElement = chain.ChainElements.FirstOrDefault((X509ChainElement x) => x.Certificate.Issuer == certificate.Subject);
            if (x509ChainElement != null && (x509ChainElement?.Certificate.Extensions.FirstOrDefault((X509Extension x) => x.Oid.Value == "2.5.29.19") as X509BasicConstraintsExtension)?.CertificateAuthority == true)
            {
                chain.ChainPolicy.CustomTrustStore.Add(x509ChainElement.Certificate);
                AddIssuedCertificatesToTrustStore(x509ChainElement.Certificate, chain);
            }
        }

        private bool ValidateServerCertificate(HttpRequestMessage request, X509Certificate2 serverCertificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            List<byte[]> list = GetTrustedCertificates(TrustedWebServers.FirstOrDefault((TrustedWebServer x) => request.RequestUri == new UriBuilder(NormalizeUrl(x.WebServer)).Uri || request.RequestUri == new UriBuilder(NormalizeUrl("www." + x.WebServer)).Uri));
            List<X509Certificate2> list2 = list?.Select((byte[] x) => new X509Certificate2(x)).ToList();
            if ((errors & (System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch | System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
            {
                Logger.Warn($"Server certificate is missing or does not match the host name, returning false. Request: {request.RequestUri}");
                return false;
            }
            if (list2 == null || list2.Count == 0)
            {
                Logger.Warn($"No valid certificates were found during custom validation, returning false. Request: {request.RequestUri}");
                return false;
            }
            for (int i = 0; i < chain.ChainElements.Count; i++)
            {
                Logger.Trace($"Certificate #{i} from TLS certificate chain: subject:{chain.ChainElements[i].Certificate.Subject} issuer:{chain.ChainElements[i].Certificate.Issuer}");
            }
            bool flag = false;
            string text = string.Empty;
            // The system trust store is dropped and only certificates added below can act as
            // anchors, so the pinned set decides trust rather than the platform roots.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Clear();
            chain.ChainPolicy.ExtraStore.Clear();
            foreach (X509Certificate2 item in list2)
            {
                bool flag2 = false;
                X509ExtensionCollection extensions = item.Extensions;
                foreach (X509Extension x509Extension in extensions)
                {
                    if (x509Extension.Oid.Value == "2.5.29.19")
                    {
                        flag2 = ((X509BasicConstraintsExtension)x509Extension).CertificateAuthority;
                        break;
                    }
                }
                if (flag2)
                {
                    if (item.Subject == item.Issuer)
                    {
                        flag = true;
                    }
                    else
                    {
                        text = item.Issuer;
                        // A pinned intermediate must be the direct issuer of the server
                        // certificate; any other pinned non-root CA rejects the connection.
                        if (item.Subject != serverCertificate.Issuer)
                        {
                            return false;
                        }
                    }
                    Logger.Trace($"Valid CA certificate from SDP: subject:{item.Subject} issuer:{item.Issuer} CA:{flag2} Root:{flag}");
                    chain.ChainPolicy.CustomTrustStore.Add(item);
                    if (!flag)
                    {
                        AddIssuedCertificatesToTrustStore(item, chain);
                    }
                    continue;
                }
                // A pinned certificate without the CA flag is treated as the leaf and must be
                // byte-identical to the presented certificate, compared by thumbprint.
                if (item.Thumbprint != serverCertificate.Thumbprint)
                {
                    Logger.Warn($"Leaf certificate Thumbprint doesn't match with server certificate subject:{item.Subject} issuer:{item.Issuer} CA:{flag2}\"");
                    return false;
                }
                Logger.Trace($"Valid leaf certificate from SDP: subject:{item.Subject} issuer:{item.Issuer} CA:{flag2}");
                chain.ChainPolicy.ExtraStore.Add(item);
                text = item.Issuer;
            }
            // With no self-signed pinned root, the anchor is completed from the presented chain,
            // following issuer names from the last pinned certificate upward.
            if (!flag)
            {
                Logger.Trace("ROOT CA was not found, step 2 required: analyzing TLS certificate chain elements...");
                foreach (X509Certificate2 item2 in chain.ChainElements.Select((X509ChainElement x) => x.Certificate))
                {
                    bool flag3 = false;
                    X509ExtensionCollection extensions = item2.Extensions;
                    foreach (X509Extension x509Extension2 in extensions)
                    {
                        if (x509Extension2.Oid.Value == "2.5.29.19")
                        {
                            flag3 = ((X509BasicConstraintsExtension)x509Extension2).CertificateAuthority && item2.Subject == item2.Issuer;
                            // Only non-root CAs whose subject equals the expected issuer are
                            // added; each addition moves the expected issuer one link higher.
                            if (flag3 || !(item2.Subject == text))
                            {
                                break;
                            }
                            Logger.Trace($"Add extra intermediate cert from the chain, reasigning interm issuer: subject:{item2.Subject} issuer:{item2.Issuer} CA:{flag3}");
                            chain.ChainPolicy.CustomTrustStore.Add(item2);
                            text = item2.Issuer;
                            break;
                        }
                    }
                    if (flag3)
                    {
                        // A self-signed root from the presented chain is trusted only when it is
                        // the issuer still expected, or when nothing pinned set an expected
                        // issuer.
                        if (string.IsNullOrEmpty(text) || text == item2.Subject)
                        {
                            Logger.Trace("Adding Root CA additionaly to lead/intermediate to make the chain valid. subject:" + item2.Subject + " issuer:" + item2.Issuer);
                            chain.ChainPolicy.CustomTrustStore.Add(item2);
                        }
                        else
                        {
                            Logger.Trace("We don't add Root CA because condition doesn't match. Expected issuer: " + text + " Certificate subject:" + item2.Subject);
                        }
                    }
                }
            }
            // A fresh chain is built with the adjusted policy, so the result reflects only the
            // custom trust set up here.
            X509Chain customChain = new X509Chain
            {
                ChainPolicy = chain.ChainPolicy
            };
            customChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            bool flag4 = customChain.Build(serverCertificate);
            // The status logged comes from the chain passed in, not from the one just built.
            Logger.Info($"Final result of certificate chain build {flag4}. status: {chain.ChainStatus.FirstOrDefault().Status}");
            return flag4;
        }

        private List<byte[]> GetTrustedCertificates(TrustedWebServer server)
        {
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
