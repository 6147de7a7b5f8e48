namespace DorlaTor.Core
{
    /// <summary>
    /// What checking the device's client certificates did.
    /// </summary>
    public enum CertificateUpdateResult
    {
        /// <summary>
        /// The stored certificates are valid and were loaded.
        /// </summary>
        Loaded,

        /// <summary>
        /// New certificates were generated and loaded.
        /// </summary>
        Renewed,

        /// <summary>
        /// The stored certificates have expired; new ones must be generated.
        /// </summary>
        NoCertificates,

        // The same results under the other names the callers use.
        Updated = Loaded,
        CertificatesUpdated = Loaded,
        ValidCertificate = Loaded,
    }
}
