/*
 * Wraps SplitTunnelingOptions under the "split tunneling" key; TunnelingSection uses
 * "splitTunneling" with another type.
 */
using SplitTunnelingStorage;
using Newtonsoft.Json;

namespace SplitTunnelingConfiguration;

public class SplitTunnelingSection
{
	private SplitTunnelingOptions splitTunneling;

	[JsonProperty("split tunneling")]
	public SplitTunnelingOptions SplitTunneling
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
