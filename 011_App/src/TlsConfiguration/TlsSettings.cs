/*
 * Holds an address, an integer timeout, and CA certificate, client certificate and client private
 * key strings. Each is read from a space-separated JSON key fixed by its attribute, and none is
 * checked here.
 */
using Newtonsoft.Json;
namespace TlsConfiguration;

public class TlsSettings
{
	private string address;
	private int timeOut;
	private string caCert;
	private string clientCert;
	private string clientPrivateKey;

	[JsonProperty("address")]
	public string Address
	{
		get
		{
			return address;
		}
		set
		{
			address = value;
		}
	}

	/// <summary>
	/// An int with no stated unit; a missing "time out" key reads as 0.
	/// </summary>
	[JsonProperty("time out")]
	public int TimeOut
	{
		get
		{
			return timeOut;
		}
		set
		{
			timeOut = value;
		}
	}

	[JsonProperty("ca cert")]
	public string CaCert
	{
		get
		{
			return caCert;
		}
		set
		{
			caCert = value;
		}
	}

	[JsonProperty("client cert")]
	public string ClientCert
	{
		get
		{
			return clientCert;
		}
		set
		{
			clientCert = value;
		}
	}

	[JsonProperty("client private key")]
	public string ClientPrivateKey
	{
		get
		{
			return clientPrivateKey;
		}
		set
		{
			clientPrivateKey = value;
		}
	}
}
