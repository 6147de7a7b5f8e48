/*
 * Holds three endpoint URL strings read from camel-case keys of the same names, with no parsing or
 * validation.
 */
using Newtonsoft.Json;

namespace EndpointConfiguration;

/// <summary>
/// UrlFilteringSettings derives from this class, so a property added here also joins the
/// "UrlFiltering" section read by ProtectionSection.
/// </summary>
public class EndpointUrls
{
	private string specificEndpointUrl;

	private string familyEndpointUrl;

	private string categoriesEndpointUrl;

	[JsonProperty("specificEndpointUrl")]
	public string SpecificEndpointUrl
	{
		get
		{
			return specificEndpointUrl;
		}
		set
		{
			specificEndpointUrl = value;
		}
	}

	[JsonProperty("familyEndpointUrl")]
	public string FamilyEndpointUrl
	{
		get
		{
			return familyEndpointUrl;
		}
		set
		{
			familyEndpointUrl = value;
		}
	}

	[JsonProperty("categoriesEndpointUrl")]
	public string CategoriesEndpointUrl
	{
		get
		{
			return categoriesEndpointUrl;
		}
		set
		{
			categoriesEndpointUrl = value;
		}
	}
}
