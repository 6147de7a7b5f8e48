/*
 * Reads a CsrFields object from the "csr params" JSON key; it stays null when the key is absent.
 */
using CertificateRequest;
using Newtonsoft.Json;

namespace Configuration;

public class CsrConfig
{
	private CsrFields csrParams;

	[JsonProperty("csr params")]
	public CsrFields CsrParams
	{
		get
		{
			return csrParams;
		}
		set
		{
			csrParams = value;
		}
	}
}
