/*
 * Binds three string settings from space-separated keys beginning with "net", plus a worker count;
 * NetworkProfile repeats these four keys and adds more.
 */
using Newtonsoft.Json;

namespace GeneralConfiguration;

public class NetworkSettings
{
	private string netDriver;

	private string certificateSubject;

	private string folder;

	private int workers;

	[JsonProperty("net driver")]
	public string NetDriver
	{
		get
		{
			return netDriver;
		}
		set
		{
			netDriver = value;
		}
	}

	[JsonProperty("net certificate subject")]
	public string CertificateSubject
	{
		get
		{
			return certificateSubject;
		}
		set
		{
			certificateSubject = value;
		}
	}

	[JsonProperty("net folder")]
	public string Folder
	{
		get
		{
			return folder;
		}
		set
		{
			folder = value;
		}
	}

	/// <summary>
	/// An int, so a missing "workers" key reads as 0 and callers cannot tell it was absent.
	/// </summary>
	[JsonProperty("workers")]
	public int Workers
	{
		get
		{
			return workers;
		}
		set
		{
			workers = value;
		}
	}
}
