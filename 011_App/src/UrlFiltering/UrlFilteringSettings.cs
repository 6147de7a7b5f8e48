/*
 * Wraps one EndpointUrls object, used here under the alias UrlFilteringOptions, that JSON supplies
 * under the UrlFiltering key; it stays null when that key is missing.
 */
using Newtonsoft.Json;
using UrlFilteringOptions = EndpointConfiguration.EndpointUrls;

namespace UrlFiltering
{
    public class UrlFilteringSettings
    {
        private UrlFilteringOptions m_urlFiltering;

        [JsonProperty("UrlFiltering")]
        public UrlFilteringOptions UrlFilteringOptions { get => m_urlFiltering; set => m_urlFiltering = value; }

        public UrlFilteringSettings()
        {
        }
    }
}
