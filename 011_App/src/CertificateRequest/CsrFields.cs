/*
 * Carries the subject fields of a certificate signing request as plain strings, each read from a
 * JSON key that begins with "csr" and contains spaces. A key absent from the JSON leaves its
 * property null, and nothing here checks the values.
 */
using Newtonsoft.Json;

namespace CertificateRequest;

public class CsrFields
{
	private string organization;

	private string countryName;

	private string locality;

	private string organizationalUnit;

	private string commonName;

	/// <summary>
	/// The JSON name is fixed by this attribute, so renaming the property does not change the
	/// expected key.
	/// </summary>
	[JsonProperty("csr organization")]
	public string Organization
	{
		get
		{
			return organization;
		}
		set
		{
			organization = value;
		}
	}

	[JsonProperty("csr country name")]
	public string CountryName
	{
		get
		{
			return countryName;
		}
		set
		{
			countryName = value;
		}
	}

	[JsonProperty("csr locality")]
	public string Locality
	{
		get
		{
			return locality;
		}
		set
		{
			locality = value;
		}
	}

	[JsonProperty("csr organizational unit")]
	public string OrganizationalUnit
	{
		get
		{
			return organizationalUnit;
		}
		set
		{
			organizationalUnit = value;
		}
	}

	[JsonProperty("csr common name")]
	public string CommonName
	{
		get
		{
			return commonName;
		}
		set
		{
			commonName = value;
		}
	}
}
