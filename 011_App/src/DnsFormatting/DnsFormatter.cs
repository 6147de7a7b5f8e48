/*
 * Builds one-line log text for endpoints, raw byte buffers and DNS messages. FormatDnsMessage uses
 * FormatResourceRecord for each record and FormatTransactionId for the header.
 */
using System;
using System.Linq;
using System.Net;

namespace DnsFormatting;

public static class DnsFormatter
{
	/// <summary>
	/// withPort only matters for a null endpoint, where it chooses nullPlaceholder over an empty
	/// string. A non-null endpoint always prints address:port.
	/// </summary>
	public static string FormatEndpoint(IPEndPoint endpoint, bool withPort = false, string nullPlaceholder = "<null>")
	{
		if (endpoint == null)
		{
			if (withPort)
			{
				return nullPlaceholder;
			}
			return string.Empty;
		}
		return $"{endpoint.Address}:{endpoint.Port}";
	}

	public static string FormatArrow(bool incoming)
	{
		return incoming ? "<-" : "->";
	}

	public static string FormatEndpointPair(IPEndPoint local, IPEndPoint remote, bool withPort = true, bool incoming = false)
	{
		return $"{FormatEndpoint(local, withPort)} {FormatArrow(incoming)} {FormatEndpoint(remote, withPort)}";
	}

	public static string FormatHexDump(byte[] bytes)
	{
		if (bytes == null)
		{
			return "hex=<null> len=0";
		}
		// Only the first 96 bytes are dumped, but len reports the full length, so a 200-byte
		// buffer gives 192 hex characters and len=200.
		int num = Math.Min(bytes.Length, 96);
		return $"hex={Convert.ToHexString(bytes.AsSpan(0, num)).ToLowerInvariant()} " + $"len={bytes.Length}";
	}

	public static string FormatValue(DnsRecordKind type)
	{
		return type.ToString();
	}

	public static string FormatResourceRecord(DnsRecord rr)
	{
		if (rr == null)
		{
			return "<null>";
		}
		// Known record types are tried in turn, and any other record falls back to Type: plus
		// rr.yk6obsY2HiB().
		if (rr is ARecord aRecord)
		{
			return $"[A] {aRecord.BpAo3yVYttU()}";
		}
		if (rr is CnameRecord cname)
		{
			return $"[CNAME] {cname.BCNo3r9ey5h()}";
		}
		if (rr is AaaaRecord aaaa)
		{
			return $"[AAAA] {aaaa.P6Ro3NGb8S7()}";
		}
		if (rr is PtrRecord ptr)
		{
			return $"[PTR] {ptr.gADoQNJSVET()}";
		}
		if (rr is SoaRecord soa)
		{
			return $"[SOA] {soa.kbVoQrOBOvR()}";
		}
		return $"Type:{rr.yk6obsY2HiB()}";
	}

	public static string FormatDnsMessage(DnsMessage response)
	{
		if (response == null)
		{
			return "<null>";
		}
		string text = string.Empty;
		string text2 = string.Empty;
		string text3 = string.Empty;
		string text4 = string.Empty;
		// Questions are joined unchanged, so each one's own string form is used.
		text = string.Join(',', response.XJfo3erX3Im().Select((DnsQuestion msg) => msg));
		text2 = string.Join(',', response.jw6o3t2brh8().Select(FormatResourceRecord));
		text3 = string.Join(',', response.BKGo3zDRgkR().Select(FormatResourceRecord));
		text4 = string.Join(',', response.GXJobDDEqTu().Select(FormatResourceRecord));
		// The id prints in decimal, so 0x1234 shows as TXID=4660. A nonzero RtNobNSN7cv() is added
		// as eight hex digits, and empty sections are left out.
		string text5 = "[DNS " + FormatTransactionId(response.VH1o3mdnywr()) + "]";
		if (!response.xaFo3HRIZlE())
		{
			text5 += $" RetCode={response.poso3avrqZU()}";
		}
		if (response.RtNobNSN7cv() != 0)
		{
			text5 += $" ExtractStatus=0x{response.RtNobNSN7cv():X8}";
		}
		if (text.Length > 0)
		{
			text5 = text5 + " " + text;
		}
		if (text2.Length > 0)
		{
			text5 = text5 + ", Answers: " + text2;
		}
		if (text3.Length > 0)
		{
			text5 = text5 + ", Authority: " + text3;
		}
		if (text4.Length > 0)
		{
			text5 = text5 + ", Additional: " + text4;
		}
		return text5;
	}

	public static string FormatTransactionId(ushort id)
	{
		return $"TXID={id}";
	}
}
