/*
 * Holds whatever JSON sits under the "data" key as an untyped JToken, so a value of any shape is
 * accepted.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.WebApiInterface;

public class DataPayload
{
	private JToken data;

	[JsonProperty("data")]
	public JToken Data
	{
		get
		{
			return data;
		}
		set
		{
			data = value;
		}
	}
}
