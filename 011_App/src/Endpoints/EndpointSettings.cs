/*
 * Holds three endpoint URLs read from JSON under the keys named in the JsonProperty attributes,
 * each kept as a plain string with no checks. A key missing from the JSON leaves its property
 * null.
 */
using Newtonsoft.Json;

namespace Endpoints
{
    public class EndpointSettings
    {
        private string _specificEndpointUrl;
        private string _familyEndpointUrl;
        private string _categoriesEndpointUrl;
        [JsonProperty("specificEndpointUrl")]
        public string SpecificEndpointUrl { get => _specificEndpointUrl; set => _specificEndpointUrl = value; }
        [JsonProperty("familyEndpointUrl")]
        public string FamilyEndpointUrl { get => _familyEndpointUrl; set => _familyEndpointUrl = value; }
        [JsonProperty("categoriesEndpointUrl")]
        public string CategoriesEndpointUrl { get => _categoriesEndpointUrl; set => _categoriesEndpointUrl = value; }
    }
}
