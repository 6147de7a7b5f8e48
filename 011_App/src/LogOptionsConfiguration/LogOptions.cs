/*
 * Describes a log file by folder, file name and level, each a free string from a camel-case key;
 * NetworkProfile nests this object under its "log" key.
 */
using Newtonsoft.Json;

namespace LogOptionsConfiguration;

public class LogOptions
{
	private string logFolder;

	private string logFileName;

	private string logLevel;

	[JsonProperty("logFolder")]
	public string LogFolder
	{
		get
		{
			return logFolder;
		}
		set
		{
			logFolder = value;
		}
	}

	[JsonProperty("logFileName")]
	public string LogFileName
	{
		get
		{
			return logFileName;
		}
		set
		{
			logFileName = value;
		}
	}

	[JsonProperty("logLevel")]
	public string LogLevel
	{
		get
		{
			return logLevel;
		}
		set
		{
			logLevel = value;
		}
	}
}
