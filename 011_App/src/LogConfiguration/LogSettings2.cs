/*
 * Holds a log level and a log directory path, both unchecked strings read from "level" and
 * "directoryPath".
 */
using Newtonsoft.Json;

namespace LogConfiguration;

public class LogSettings2
{
	private string level;

	private string directoryPath;

	[JsonProperty("level")]
	public string Level
	{
		get
		{
			return level;
		}
		set
		{
			level = value;
		}
	}

	[JsonProperty("directoryPath")]
	public string DirectoryPath
	{
		get
		{
			return directoryPath;
		}
		set
		{
			directoryPath = value;
		}
	}
}
