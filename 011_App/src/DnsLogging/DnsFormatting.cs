/*
 * Turns network endpoints, DNS resource records and whole DNS messages into short single-line text
 * for logging. FormatDnsMessage builds on the other helpers: it renders each record section
 * through FormatRecord and starts with FormatTransactionId. Null inputs yield "<null>" or an empty
 * string instead of throwing.
 */
using System.Linq;
using System.Net;

namespace DnsLogging;
public static class DnsFormatting {
    public static string FormatEndPoint(IPEndPoint ep, bool useNullText = false, string nullText = "<null>") {
        if (ep == null) {
            if (!useNullText) {
                return string.Empty;
            }

            return nullText;
        }

        return $"{ep.Address}:{ep.Port}";
    }

    /// <summary>
    /// False gives "-&gt;" and true gives "&lt;-", so the arrow always points from the first
    /// endpoint of a pair in the default case.
    /// </summary>
    public static string DirectionArrow(bool In) {
        if (In == false) {
            return "->";
        }

        return "<-";
    }

    public static string FormatEndPointPair(IPEndPoint src, IPEndPoint dst, bool useNullText = true, bool In = false) {
        string text = $"{FormatEndPoint(src, useNullText, "<null>")}" +
                      $" {DirectionArrow(In)}" +
                      $" {FormatEndPoint(dst, useNullText, "<null>")}";
        return text;
    }

    public static string FormatCodeName(DnsCode flags) {
        return flags.ToString();
    }

    /// <summary>
    /// The type checks run in order, and any record matching none of them falls back to "Type:"
    /// followed by the result of PApLgFxpWC7.
    /// </summary>
    public static string FormatRecord(ResourceRecord rr) {
        if (rr == null) {
            return "<null>";
        }
        else if (rr is ARecord) {
            ARecord recordA = rr as ARecord;
            return $"[A] {recordA.UMWLEmv9Hil()}";
        }
        else if (rr is CNameRecord) {
            CNameRecord recordCname = rr as CNameRecord;
            return $"[CNAME] {recordCname.gMVLE96qgqF()}";
        }
        else if (rr is AaaaRecord) {
            AaaaRecord recordAaaa = rr as AaaaRecord;
            return $"[AAAA] {recordAaaa.A0JLEROnsJc()}";
        }
        else if (rr is PtrRecord) {
            PtrRecord recordPtr = rr as PtrRecord;
            return $"[PTR] {recordPtr.VpRLg6DjnVb()}";
        }
        else if (rr is SoaRecord) {
            SoaRecord recordSoa = rr as SoaRecord;
            return $"[SOA] {recordSoa.QWPLgsPiGdQ()}";
        }
        else {
            return $"Type:{rr.PApLgFxpWC7()}";
        }
    }

    public static string FormatDnsMessage(DnsMessage resp) {
        if (resp == null) {
            return "<null>";
        }

        string questions = string.Empty;
        string answers = string.Empty;
        string authority = string.Empty;
        string additional = string.Empty;

        // Questions skip FormatRecord, so string.Join writes each entry with its own ToString.
        questions = string.Join(',', resp.zRdL3M207PD().Select(msg => msg));
        answers = string.Join(',', resp.TD8L3xMJlNS().Select(FormatRecord));
        authority = string.Join(',', resp.LrRL32gGGN9().Select(FormatRecord));
        additional = string.Join(',', resp.vJRL3yIG3w1().Select(FormatRecord));

        var result = $"[DNS " + FormatTransactionId(resp.vXmL3iN5Px0()) + "]";

        // RetCode is added only when u3EL3Temn0F returns false.
        if (resp.u3EL3Temn0F() == false) {
            result += $" RetCode={resp.wMfL3vJc3Xm()}";
        }

        // Empty sections are left out; questions follow after a space with no label, and each
        // later section gets a ", Label: " prefix, giving e.g. "[DNS TXID=42] q, Answers: [A] x".
        if (questions.Length > 0) {
            result += $" {questions}";
        }

        if (answers.Length > 0) {
            result += $", Answers: {answers}";
        }

        if (authority.Length > 0) {
            result += $", Authority: {authority}";
        }

        if (additional.Length > 0) {
            result += $", Additional: {additional}";
        }

        return result;
    }

    public static string FormatTransactionId(ushort TXID) {
        return $"TXID={TXID}";
    }
}
