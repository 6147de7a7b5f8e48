using System;
using System.Security.Cryptography.X509Certificates;

namespace CertificateStoreTools
{
    internal class CertificateRemover
    {
        /// <summary>
        /// Removes the first certificate in the supplied store that matches the subject name.
        /// </summary>
        /// <param name="storeName">Name of the X509 store holding the certificate.</param>
        /// <param name="subjectName">Subject name printed on the certificate (Certificate Common Name).</param>
        /// <param name="hr">.NET result code (only applicable on false result).</param>
        /// <returns>True if no certificate matched or the matching certificate was removed, false if an error occured</returns>
        public static bool RemoveCertificateByName(
            string storeName,
            string subjectName,
            out int hr)
        {
            // Null out the result
            hr = 0;

            // Check for null or invalid parameters
            if (string.IsNullOrEmpty(storeName) ||
                string.IsNullOrEmpty(subjectName))
            {
                return false;
            }

            X509Store store = null;

            try
            {
                // Open the existing store in read-write mode.
                store = new X509Store(storeName, StoreLocation.LocalMachine, OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            }
            catch (Exception exc)
            {
                hr = exc.HResult;
                return false;
            }

            try
            {
                // Remove the first matching certificate from the store
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    // SimpleName is read from the subject (false selects subject, not issuer) and
                    // compared ignoring case, so "VPN" matches "vpn".
                    if (string.Equals(cert.GetNameInfo(X509NameType.SimpleName, false), subjectName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            store.Remove(cert);
                            // Stops after the first match; further certificates with the same name
                            // stay in the store.
                            return true;
                        }
                        catch (Exception exc2)
                        {
                            // Only a failed removal sets hr here; the invalid-argument path
                            // returns false with hr still 0.
                            hr = exc2.HResult;
                            return false;
                        }
                    }
                }

                // An empty store or no matching name counts as success, so repeated calls stay
                // harmless.
                return true;
            }
            finally
            {
                // store is never null here because a failed open already returned, so these checks
                // never skip.
                store?.Close();
                store?.Dispose();
            }
        }
    }
}
