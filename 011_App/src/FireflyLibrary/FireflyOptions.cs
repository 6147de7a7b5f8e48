/*
 * Holds the library path string found under the "ff_library_path" JSON key, unvalidated.
 */
using Newtonsoft.Json;

namespace FireflyLibrary;

public class FireflyOptions
{
	private string libraryPath;

	[JsonProperty("ff_library_path")]
	public string LibraryPath
	{
		get
		{
			return libraryPath;
		}
		set
		{
			libraryPath = value;
		}
	}
}
