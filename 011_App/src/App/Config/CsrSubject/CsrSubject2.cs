using Newtonsoft.Json;

namespace App.Config.CsrSubject
{
    /// <summary>
    /// Certificate signing request subject; the JSON keys contain spaces and must match the native
    /// module's names exactly.
    /// </summary>
    public class CsrSubject2
    {
        /// <summary>
        /// CSR organization
        /// </summary>
        [JsonProperty("csr organization")]
        public string Organization { get; set; }

        /// <summary>
        /// CSR country name
        /// </summary>
        [JsonProperty("csr country name")]
        public string CountryName { get; set; }

        /// <summary>
        /// CSR locality
        /// </summary>
        [JsonProperty("csr locality")]
        public string Locality { get; set; }

        /// <summary>
        /// CSR organizational unit
        /// </summary>
        [JsonProperty("csr organizational unit")]
        public string OrganizationalUnit { get; set; }

        /// <summary>
        /// CSR common name
        /// </summary>
        [JsonProperty("csr common name")]
        public string CommonName { get; set; }
    }
}
