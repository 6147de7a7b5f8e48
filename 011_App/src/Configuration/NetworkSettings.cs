/*
 * Carries network driver settings read from JSON keys that start with "net", plus a "workers"
 * count. Each property has a plain getter and setter with no checks.
 */
using Newtonsoft.Json;

namespace Configuration
{
    public class NetworkSettings
    {
        private string driver;

        private string certificateSubject;

        private string folder;

        private int workers;

        [JsonProperty("net driver")]
        public string Driver
        {
            get
            {
                return driver;
            }
            set
            {
                driver = value;
            }
        }

        [JsonProperty("net certificate subject")]
        public string CertificateSubject
        {
            get
            {
                return certificateSubject;
            }
            set
            {
                certificateSubject = value;
            }
        }

        [JsonProperty("net folder")]
        public string Folder
        {
            get
            {
                return folder;
            }
            set
            {
                folder = value;
            }
        }

        /// <summary>
        /// Workers is a signed int with no range check, so a zero or negative count passes through
        /// unchanged to whatever reads it.
        /// </summary>
        [JsonProperty("workers")]
        public int Workers
        {
            get
            {
                return workers;
            }
            set
            {
                workers = value;
            }
        }
    }
}
