/*
 * Removes the first certificate in a local-machine store whose simple subject name matches,
 * ignoring case. It returns true on removal or when nothing matches, and puts the exception's
 * HResult in errorCode if opening or removal fails.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Zenrora.Updater.Certificates
{
    internal class CertificateStoreHelper
    {
        public static bool RemoveCertificate(string storeName, string subjectName, out int errorCode)
        {
            errorCode = 0;
            // Null or empty arguments return false with errorCode still 0.
            if (string.IsNullOrEmpty(storeName) || string.IsNullOrEmpty(subjectName))
            {
                return false;
            }
            X509Store store = null;
            try
            {
                // OpenExistingOnly makes an unknown store name throw rather than create a store.
                store = new X509Store(storeName, StoreLocation.LocalMachine, OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            }
            catch (Exception openException)
            {
                errorCode = openException.HResult;
                return false;
            }
            try
            {
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    // For example, a subject of CN=Foo matches "foo".
                    if (string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false), subjectName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            store.Remove(certificate);
                            return true;
                        }
                        catch (Exception removeException)
                        {
                            errorCode = removeException.HResult;
                            return false;
                        }
                    }
                }
                // No certificate matched, which also counts as success.
                return true;
            }
            finally
            {
                // Runs on every exit after a successful open, including the returns inside the
                // loop.
                store?.Close();
                store?.Dispose();
            }
        }
    }
}
