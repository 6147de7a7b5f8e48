/*
 * Combines LogSettings2 read from "Log" with DirectoryPaths read from "Global"; either stays null
 * when its key is missing.
 */
using LogConfiguration;
using DirectorySettings;
using Newtonsoft.Json;

namespace LogConfiguration;

public class LogConfig
{
	private LogSettings2 log;

	private DirectoryPaths globalPaths;

	[JsonProperty("Log")]
	public LogSettings2 Log
	{
		get
		{
			return log;
		}
		set
		{
			log = value;
		}
	}

	[JsonProperty("Global")]
	public DirectoryPaths Global
	{
		get
		{
			return globalPaths;
		}
		set
		{
			globalPaths = value;
		}
	}
}
