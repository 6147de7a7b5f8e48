/*
 * Holds antivirus engine settings that Json.NET maps to and from JSON keys written with spaces,
 * such as "engine path". Each property only stores and returns its backing field. Nothing checks
 * the paths, sizes or intervals, so any validation has to happen where the values are read.
 */
using Newtonsoft.Json;

namespace Antivirus
{
    public class AntivirusSettings
    {
        private string enginePath;

        private string updatesEnginePath;

        private string updatesServer;

        private string signaturesPath;

        private string quarantinePath;

        private string licenseKey;

        private string clientId;

        private string[] mimeTypes;

        private uint payloadSizeMax;

        private string mpBlockPage;

        private string storageFileName;

        private uint updatesInterval;

        [JsonProperty("engine path")]
        public string EnginePath
        {
            get
            {
                return enginePath;
            }
            set
            {
                enginePath = value;
            }
        }

        [JsonProperty("updates engine path")]
        public string UpdatesEnginePath
        {
            get
            {
                return updatesEnginePath;
            }
            set
            {
                updatesEnginePath = value;
            }
        }

        [JsonProperty("updates server")]
        public string UpdatesServer
        {
            get
            {
                return updatesServer;
            }
            set
            {
                updatesServer = value;
            }
        }

        [JsonProperty("signatures path")]
        public string SignaturesPath
        {
            get
            {
                return signaturesPath;
            }
            set
            {
                signaturesPath = value;
            }
        }

        [JsonProperty("quarantine path")]
        public string QuarantinePath
        {
            get
            {
                return quarantinePath;
            }
            set
            {
                quarantinePath = value;
            }
        }

        [JsonProperty("license key")]
        public string LicenseKey
        {
            get
            {
                return licenseKey;
            }
            set
            {
                licenseKey = value;
            }
        }

        [JsonProperty("client id")]
        public string ClientId
        {
            get
            {
                return clientId;
            }
            set
            {
                clientId = value;
            }
        }

        /// <summary>
        /// Accepts any JSON array of strings. If the key is missing, the array stays null rather
        /// than empty, so readers must handle null.
        /// </summary>
        [JsonProperty("mime types")]
        public string[] MimeTypes
        {
            get
            {
                return mimeTypes;
            }
            set
            {
                mimeTypes = value;
            }
        }

        /// <summary>
        /// Because the type is uint, it cannot hold a negative value, and a negative number in the
        /// JSON fails to convert rather than being clamped to zero.
        /// </summary>
        [JsonProperty("payload size max")]
        public uint PayloadSizeMax
        {
            get
            {
                return payloadSizeMax;
            }
            set
            {
                payloadSizeMax = value;
            }
        }

        [JsonProperty("mp block page")]
        public string MpBlockPage
        {
            get
            {
                return mpBlockPage;
            }
            set
            {
                mpBlockPage = value;
            }
        }

        /// <summary>
        /// This key uses underscores while the other keys in this class use spaces, so the JSON
        /// must spell it exactly as "storage_file_name" for the value to be read.
        /// </summary>
        [JsonProperty("storage_file_name")]
        public string StorageFileName
        {
            get
            {
                return storageFileName;
            }
            set
            {
                storageFileName = value;
            }
        }

        /// <summary>
        /// Like PayloadSizeMax, this is an unsigned value with no range check. Zero is stored as
        /// given, and what it means is left to the code that reads it.
        /// </summary>
        [JsonProperty("updates interval")]
        public uint UpdatesInterval
        {
            get
            {
                return updatesInterval;
            }
            set
            {
                updatesInterval = value;
            }
        }
    }
}
