/*
 * Binds a full network profile: the same four keys as NetworkSettings, plus a certificate storage
 * path, device and tenant ids, two boolean switches and a nested LogOptions under "log".
 * GeneralProfileSection reads it from the "general" key. Keys are lower case with spaces and fixed
 * by attributes, so renaming a property does not change the JSON it expects.
 */
using LogOptionsConfiguration;
using Newtonsoft.Json;

namespace NetworkProfileConfiguration;

public class NetworkProfile
{
	private string netDriver;

	private string certificateSubject;

	private string folder;

	private int workers;

	private string certificatesStoragePath;

	private string deviceId;

	private string tenantId;

	private bool blockInvalidCertificate;

	private bool enableHttp2;

	private LogOptions log;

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

	[JsonProperty("certificates storage path")]
	public string CertificatesStoragePath
	{
		get
		{
			return certificatesStoragePath;
		}
		set
		{
			certificatesStoragePath = value;
		}
	}

	[JsonProperty("device id")]
	public string DeviceId
	{
		get
		{
			return deviceId;
		}
		set
		{
			deviceId = value;
		}
	}

	[JsonProperty("tenant id")]
	public string TenantId
	{
		get
		{
			return tenantId;
		}
		set
		{
			tenantId = value;
		}
	}

	/// <summary>
	/// Plain bool, so an absent key reads as false and cannot be told apart from an explicit false;
	/// the same holds for EnableHttp2.
	/// </summary>
	[JsonProperty("block invalid certificate")]
	public bool BlockInvalidCertificate
	{
		get
		{
			return blockInvalidCertificate;
		}
		set
		{
			blockInvalidCertificate = value;
		}
	}

	[JsonProperty("enable http2")]
	public bool EnableHttp2
	{
		get
		{
			return enableHttp2;
		}
		set
		{
			enableHttp2 = value;
		}
	}

	/// <summary>
	/// Stays null when "log" is absent, so callers must check it before reading LogFolder or
	/// LogLevel.
	/// </summary>
	[JsonProperty("log")]
	public LogOptions Log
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
}
