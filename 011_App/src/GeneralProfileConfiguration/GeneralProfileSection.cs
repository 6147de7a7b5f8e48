/*
 * Wraps a NetworkProfile under the "general" key, the same key GeneralSection uses for the
 * narrower NetworkSettings.
 */
using NetworkProfileConfiguration;
using Newtonsoft.Json;

namespace GeneralProfileConfiguration;

public class GeneralProfileSection
{
	private NetworkProfile general;

	[JsonProperty("general")]
	public NetworkProfile General
	{
		get
		{
			return general;
		}
		set
		{
			general = value;
		}
	}
}
