/*
 * Holds one storage file name string from the "st_storage_file_name" key, with no path checks.
 */
using Newtonsoft.Json;

namespace SplitTunnelingStorage;

public class SplitTunnelingOptions
{
	private string storageFileName;

	[JsonProperty("st_storage_file_name")]
	public string StorageFileName
	{
		get
		{
			return storageFileName;
		}
		set
		{
			storageFileName = value;
		}
	}
}
