/*
 * Wraps a FeatureSettings object under the camel-case "splitTunneling" key; it is null when that
 * key is absent.
 */
using FeatureModels;
using Newtonsoft.Json;

namespace TunnelingConfiguration;

public class TunnelingSection
{
	private FeatureSettings splitTunneling;

	[JsonProperty("splitTunneling")]
	public FeatureSettings SplitTunneling
	{
		get
		{
			return splitTunneling;
		}
		set
		{
			splitTunneling = value;
		}
	}
}
