/*
 * Holds two directory path strings bound to camel-case JSON keys of the same names; nothing checks
 * them, and a missing key gives null.
 */
using Newtonsoft.Json;

namespace DirectorySettings;

public class DirectoryPaths
{
	private string workDirectoryPath;

	private string libsDirectoryPath;

	[JsonProperty("workDirectoryPath")]
	public string WorkDirectoryPath
	{
		get
		{
			return workDirectoryPath;
		}
		set
		{
			workDirectoryPath = value;
		}
	}

	[JsonProperty("libsDirectoryPath")]
	public string LibsDirectoryPath
	{
		get
		{
			return libsDirectoryPath;
		}
		set
		{
			libsDirectoryPath = value;
		}
	}
}
