/*
 * Maps a flat JSON object of Firefly settings onto typed properties through Newtonsoft.Json. Each
 * property is bound to a fixed JSON key, and several of those keys contain spaces, so the incoming
 * JSON has to use exactly those spellings or the value stays at its default. Each property is a
 * plain field-backed get/set with no validation or conversion, so whatever the JSON holds,
 * including empty strings, is passed on as is.
 */
namespace FireflyConfiguration
{
    public class FireflyParams
    {
        private string netDriver;
        private string netCertificateSubject;
        private string netFolder;
        /// <summary>
        /// When the "workers" key is absent, this stays 0, because Newtonsoft leaves an int at its
        /// default. A JSON value that can't be read as a number makes deserialization throw rather
        /// than fall back.
        /// </summary>
        private int workers;
        private string certificatesStoragePath;
        private string deviceId;
        private string tenantId;
        /// <summary>
        /// The JSON key contains spaces ("net driver"), so it can't be written as a plain
        /// identifier and must be matched exactly. A missing key leaves this null, as it does for
        /// every string property here.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute("net driver")]
        public string NetDriver
        {
            get
            {
                return netDriver;
            }
            set
            {
                netDriver = value;
            }
        }
        [Newtonsoft.Json.JsonPropertyAttribute("net certificate subject")]
        public string NetCertificateSubject
        {
            get
            {
                return netCertificateSubject;
            }
            set
            {
                netCertificateSubject = value;
            }
        }
        [Newtonsoft.Json.JsonPropertyAttribute("net folder")]
        public string NetFolder
        {
            get
            {
                return netFolder;
            }
            set
            {
                netFolder = value;
            }
        }
        [Newtonsoft.Json.JsonPropertyAttribute("workers")]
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
        [Newtonsoft.Json.JsonPropertyAttribute("certificates storage path")]
        public string CertificatesStoragePath
        {
            get
            {
                return certificatesStoragePath;
            }
            set
            {
                certificatesStoragePath = value;
            }
        }
        /// <summary>
        /// DeviceId and TenantId are stored exactly as read; nothing here checks their format or
        /// requires that they be present.
        /// </summary>
        [Newtonsoft.Json.JsonPropertyAttribute("device id")]
        public string DeviceId
        {
            get
            {
                return deviceId;
            }
            set
            {
                deviceId = value;
            }
        }
        [Newtonsoft.Json.JsonPropertyAttribute("tenant id")]
        public string TenantId
        {
            get
            {
                return tenantId;
            }
            set
            {
                tenantId = value;
            }
        }
    }

}
