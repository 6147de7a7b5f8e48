/*
 * Holds the subject fields of a certificate signing request, which Newtonsoft.Json maps from keys
 * that contain spaces, such as "csr common name".
 */
using Newtonsoft.Json;

namespace CsrConfig
{
    public class CsrSubject
    {
        [JsonProperty("csr organization")]
        public string Organization { get; set; }

        [JsonProperty("csr country name")]
        public string CountryName { get; set; }

        [JsonProperty("csr locality")]
        public string Locality { get; set; }

        [JsonProperty("csr organizational unit")]
        public string OrganizationalUnit { get; set; }

        [JsonProperty("csr common name")]
        public string CommonName { get; set; }
    }
}
