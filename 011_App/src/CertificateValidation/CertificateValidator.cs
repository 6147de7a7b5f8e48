/*
 * Decides whether a TLS server's certificate chain is acceptable by checking, in order, the
 * configured root thumbprints, the platform's policy errors, the chain length and status, and then
 * the chain's root against the allowed list. Any failed check logs a warning and returns false;
 * only a chain passing every check returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace CertificateValidation
{
    internal static class CertificateValidator
    {
        internal static bool ValidateCertificateChain(
            IReadOnlyCollection<string>? expectedThumbprints,
            X509Chain? chain,
            SslPolicyErrors sslPolicyErrors,
            Logger? logger
        )
        {
            // With no allowed roots configured nothing can match, so the method rejects before it
            // looks at the chain.
            if (expectedThumbprints == null || expectedThumbprints.Count == 0)
            {
                logger?.Warn("Yarkon TLS rejected: no expected root thumbprints configured");
                return false;
            }

            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                logger?.Warn("Yarkon TLS rejected: sslPolicyErrors={Errors}", sslPolicyErrors);
                return false;
            }

            // At least two elements are needed (a leaf plus a root), so a lone self-signed server
            // certificate is rejected.
            if (chain?.ChainElements == null || chain.ChainElements.Count < 2)
            {
                logger?.Warn("Yarkon TLS rejected: invalid chain length");
                return false;
            }

            // A single status entry that is not NoError rejects the whole chain.
            foreach (var status in chain.ChainStatus)
            {
                if (status.Status != X509ChainStatusFlags.NoError)
                {
                    logger?.Warn("Yarkon TLS rejected: chain status {Status}", status.Status);
                    return false;
                }
            }

            // The last element is the chain's root.
            var chainRoot = chain.ChainElements[^1].Certificate;
            // Self-signing is judged only by the Subject and Issuer strings being equal.
            if (chainRoot.Subject != chainRoot.Issuer)
            {
                logger?.Warn("Yarkon TLS rejected: chain root is not self-signed");
                return false;
            }

            // The match is ordinal and ignores case, so a configured "ab12…" matches an actual
            // "AB12…".
            if (!expectedThumbprints.Any(t => string.Equals(
                    chainRoot.Thumbprint,
                    t,
                    StringComparison.OrdinalIgnoreCase)))
            {
                logger?.Warn(
                    "Yarkon TLS root mismatch. Actual={Actual} did not match any of {Count} expected SDP roots",
                    chainRoot.Thumbprint,
                    expectedThumbprints.Count);
                return false;
            }

            return true;
        }
    }
}
