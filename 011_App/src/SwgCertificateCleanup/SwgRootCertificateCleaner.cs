using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace SwgCertificateCleanup;

/// <summary>
/// Removes the WeldeVel SWG root certificates from the Local Machine root certificate store
/// once a valid root certificate of the active SWG certificate type is installed.
/// </summary>
public static class SwgRootCertificateCleaner
{
    /// <summary>
    /// Compared against the certificate's simple name, case-insensitively; this is the subject
    /// whose certificates get removed, so it is never removed when it is itself active.
    /// </summary>
    private const string WeldeVelSubject = "WeldeVel Harmony SASE";
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Failures are logged as warnings and never thrown, so a store error cannot stop the caller.
    /// </summary>
    public static void RemoveSupersededSwgCertificates()
    {
        var activeSubject = DorlaTor.Core.SwgRootCertificate.ActiveSubject;
        // Nothing is superseded while this subject is still the active type.
        if (activeSubject == WeldeVelSubject)
        {
            return;
        }

        try
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            // OpenExistingOnly makes a missing store throw instead of being created; ReadWrite is
            // needed for Remove.
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            // The collection hands out certificate objects that this method owns, so each one is
            // disposed in the finally below.
            var certificates = store.Certificates;
            try
            {
                // The list is copied before removal so the loop does not walk a collection that
                // the store is changing.
                foreach (var certificate in FindSupersededCertificates(certificates.Cast<X509Certificate2>().ToList(), activeSubject, DateTime.UtcNow))
                {
                    store.Remove(certificate);
                    s_logger.Info("SWG: Removed the superseded root certificate " + certificate.Thumbprint);
                }
            }
            finally
            {
                // Every certificate read from the store is disposed, including the removed ones
                // and those left untouched, even when removal fails partway.
                foreach (var certificate in certificates)
                {
                    certificate.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            s_logger.Warn(ex, "SWG: Failed to remove the superseded root certificate");
        }
    }

    /// <summary>
    /// Returns the WeldeVel certificates to remove, but only once a valid one of the active type
    /// is installed — so the traffic never flows without any root certificate.
    /// </summary>
    public static IReadOnlyList<X509Certificate2> FindSupersededCertificates(
        IReadOnlyList<X509Certificate2> certificates, string? activeSubject, DateTime nowUtc)
    {
        // Returning an empty list here keeps the method safe to call on its own without the guard
        // in the caller.
        if (string.Equals(activeSubject, WeldeVelSubject, StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<X509Certificate2>();
        }

        // Only an installed certificate within its validity window counts, so an expired
        // replacement never triggers removal. A null active subject matches no certificate, which
        // leaves the result empty.
        var hasActiveType = certificates.Any(c =>
            IsCurrentlyValid(c, nowUtc) && SubjectMatches(c, activeSubject));
        if (!hasActiveType)
        {
            return Array.Empty<X509Certificate2>();
        }

        // All certificates with this subject are returned, whatever their validity.
        return certificates.Where(c => SubjectMatches(c, WeldeVelSubject)).ToList();
    }

    private static bool SubjectMatches(X509Certificate2 certificate, string? subject) =>
        string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false), subject, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// NotBefore is inclusive and NotAfter is exclusive. At exactly NotAfter the certificate
    /// already counts as invalid.
    /// </summary>
    private static bool IsCurrentlyValid(X509Certificate2 certificate, DateTime nowUtc) =>
        certificate.NotBefore.ToUniversalTime() <= nowUtc && certificate.NotAfter.ToUniversalTime() > nowUtc;
}
