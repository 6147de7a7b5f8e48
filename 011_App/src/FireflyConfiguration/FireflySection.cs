/*
 * Wraps a FireflyOptions object under the "firefly" key; an absent key leaves it null.
 */
using FireflyLibrary;
using Newtonsoft.Json;

namespace FireflyConfiguration;

public class FireflySection
{
	private FireflyOptions firefly;

	[JsonProperty("firefly")]
	public FireflyOptions Firefly
	{
		get
		{
			return firefly;
		}
		set
		{
			firefly = value;
		}
	}
}
