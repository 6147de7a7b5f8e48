/*
 * Wraps UrlFilteringSettings, which carries the three endpoint URLs of EndpointUrls, under the
 * "UrlFiltering" key.
 */
using UrlFilteringConfiguration;
using Newtonsoft.Json;

namespace ProtectionConfiguration;

public class ProtectionSection
{
	private UrlFilteringSettings urlFiltering;

	[JsonProperty("UrlFiltering")]
	public UrlFilteringSettings UrlFiltering
	{
		get
		{
			return urlFiltering;
		}
		set
		{
			urlFiltering = value;
		}
	}
}
