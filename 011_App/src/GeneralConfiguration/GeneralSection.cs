/*
 * Wraps the NetworkSettings object stored under the "general" key of a configuration document.
 */
using GeneralConfiguration;
using Newtonsoft.Json;

namespace GeneralConfiguration;

public class GeneralSection
{
	private NetworkSettings general;

	[JsonProperty("general")]
	public NetworkSettings General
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
