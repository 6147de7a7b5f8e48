/*
 * Removes the first certificate whose simple subject name matches the given name, ignoring case,
 * from a named store under the local machine location. If the store cannot be opened or the
 * removal throws, it returns false and sets errorCode to the exception's HResult. It returns true
 * both when a match is removed and when no certificate matches, and it closes and disposes the
 * store in every path once it has been opened.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CertificateStore
{
    internal class CertificateRemover
    {
        public static bool RemoveCertificate(string storeLocation, string certificate, out int errorCode)
        {
            errorCode = 0;
            // Empty or null arguments return false while errorCode stays 0, unlike the exception
            // paths.
            if (string.IsNullOrEmpty(storeLocation) || string.IsNullOrEmpty(certificate))
            {
                return false;
            }

            X509Store store = null;
            try
            {
                // OpenExistingOnly makes a nonexistent store name fail here instead of creating
                // the store.
                store = new X509Store(storeLocation, StoreLocation.LocalMachine, OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            }
            catch (Exception e)
            {
                errorCode = e.HResult;
                return false;
            }

            try
            {
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    // Passing false selects the subject's simple name rather than the issuer's.
                    if (string.Equals(cert.GetNameInfo(X509NameType.SimpleName, false), certificate, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            store.Remove(cert);
                            // Returning here stops after the first match, so any later certificate
                            // with the same name stays in the store.
                            return true;
                        }
                        catch (Exception e)
                        {
                            errorCode = e.HResult;
                            return false;
                        }
                    }
                }

                return true;
            }
            finally
            {
                store?.Close();
                store?.Dispose();
            }
        }
    }
}
