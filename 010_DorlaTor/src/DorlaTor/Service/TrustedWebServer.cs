namespace DorlaTor.Service
{
    /// <summary>
    /// A trusted web server from the service settings: the network counts as trusted while the
    /// server answers over HTTPS, checked against its PEM certificates unless the check is
    /// bypassed.
    /// </summary>
    public class TrustedWebServer
    {
        public string Name { get; set; }

        public string WebServer { get; set; }

        /// <summary>
        /// One or more PEM certificates the server's chain must hold.
        /// </summary>
        public string Certificate { get; set; }

        public bool BypassCertificate { get; set; }

        public bool IsEnabled { get; set; }

        public bool SwgEnabled { get; set; }
    }
}
