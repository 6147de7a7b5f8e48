/*
 * Reads one optional flag from "ffKeyFireflyEnabled"; being nullable, it tells an absent key
 * (null) from an explicit false.
 */
using Newtonsoft.Json;

namespace FireflyFlagsConfiguration;

public class FireflyFlags
{
	private bool? fireflyKeyEnabled;

	[JsonProperty("ffKeyFireflyEnabled")]
	public bool? FireflyKeyEnabled
	{
		get
		{
			return fireflyKeyEnabled;
		}
		set
		{
			fireflyKeyEnabled = value;
		}
	}
}
