using ARSoft.Tools.Net.Dns;
using System;
using System.Linq;
using System.Net.Sockets;
using DnsMessage = ARSoft.Tools.Net.Dns.DnsMessage;

namespace LogFormatting
{
    /// <summary>
    /// Turns endpoints and DNS messages into single-line text for logs.
    /// </summary>
    public static class LogFormatter
    {
        /// <summary>
        /// Formats the provided IP endpoint <paramref name="e"/> as string.
        /// </summary>
        /// <param name="e">The IP endpoint to format.</param>
        /// <param name="nullAware">
        /// Indicates if <paramref name="nullValue"/> should be printed when the IP endpoint is <see langword="null"/>. If <see langword="false"/>, an empty string will be returned.
        /// </param>
        /// <param name="nullValue">
        /// The value to print if the IP endpoint is <see langword="null"/>, providing <paramref name="nullAware"/> set to <see langword="true"/>.
        /// </param>
        /// <returns>The formatted IP endpoint.</returns>
        public static string FormatEndPoint(System.Net.IPEndPoint e, bool nullAware = false, string nullValue = "<null>")
        {
            // A null endpoint gives an empty string unless nullAware is set, in which case
            // nullValue is returned.
            if (e == null)
            {
                return !nullAware ? string.Empty : nullValue;
            }

            return $"{e.Address}:{e.Port}";
        }

        public static string FormatDirection(bool b)
        {
            // False means forward ("->") and true means reverse ("<-").
            return !b ? "->" : "<-";
        }

        /// <summary>
        /// Formats the provided IP endpoint pair <c><paramref name="src"/> -&gt; <paramref name="dst"/></c> as string.
        /// </summary>
        /// <param name="src">The source IP endpoint to format.</param>
        /// <param name="dst">The destination IP endpoint to format.</param>
        /// <param name="isNullAware">
        /// Indicates if <c>"&lt;null&gt;"</c> should be printed when any of the IP endpoints is <see langword="null"/>.
        /// </param>
        /// <param name="isRev">Indicates if the A-&gt;B arrow head should be pointing in the reverse (B-&gt;A) direction.</param>
        /// <returns>The formatted IP endpoint pair.</returns>
        public static string FormatConnection(System.Net.IPEndPoint src, System.Net.IPEndPoint dst, bool isNullAware = true, bool isRev = false)
        {
            // Both endpoints use the default "<null>" text; with isNullAware false, a null side
            // leaves an empty string next to the arrow.
            string s = FormatEndPoint(src, isNullAware);
            string d = FormatEndPoint(dst, isNullAware);

            string dir = FormatDirection(isRev);

            return $"{s} {dir} {d}";
        }

        public static string FormatValue(DnsRecordKind dnsType)
        {
            return dnsType.ToString();
        }

        public static string FormatRecord(DnsRecordBase dnsRecord)
        {

            // Record types without their own branch fall through to the generic "Type:" label at
            // the end.
            if (dnsRecord == null) return "<null>";
            if (dnsRecord is ARecord)
            {
                var r = (ARecord)dnsRecord;
                return $"[A] {r.Address}";
            }
            else if (dnsRecord is CNameRecord)
            {
                var r = (CNameRecord)dnsRecord;
                return $"[CNAME] {r.CanonicalName}";
            }
            else if (dnsRecord is AaaaRecord)
            {
                var r = (AaaaRecord)dnsRecord;
                return $"[AAAA] {r.Address}";
            }
            else if (dnsRecord is PtrRecord)
            {
                var r = (PtrRecord)dnsRecord;
                return $"[PTR] {r.PointerDomainName}";
            }
            else if (dnsRecord is SoaRecord)
            {
                var r = (SoaRecord)dnsRecord;
                return $"[SOA] {r.MasterName}";
            }

            return $"Type:{dnsRecord.RecordType}";
        }

        public static string FormatMessage(DnsMessage msg)
        {
            if (msg == null) return "<null>";

            string header = string.Empty;
            string answer = string.Empty;
            string authority = string.Empty;
            string extra = string.Empty;

            // Questions are joined with their own ToString; the lambda parameter shadows msg but
            // only passes each question through.
            header = string.Join(',', msg.Questions.Select(msg => msg));
            answer = string.Join(',', msg.AnswerRecords.Select(FormatRecord));
            authority = string.Join(',', msg.AuthorityRecords.Select(FormatRecord));
            extra = string.Join(',', msg.AdditionalRecords.Select(FormatRecord));

            string ret = $"[DNS {FormatTransactionId(msg.TransactionID)}]";
            if (!msg.IsQuery)
            {
                ret += $" RetCode={msg.ReturnCode}";
            }
            if (header.Length > 0)
            {
                ret += " " + header;
            }
            if (answer.Length > 0)
            {
                ret += ", Answers: " + answer;
            }
            if (authority.Length > 0)
            {
                ret += ", Authority: " + authority;
            }
            if (extra.Length > 0)
            {
                ret += ", Additional: " + extra;
            }

            return ret;
        }
        public static string FormatTransactionId(ushort txId)
        {
            return $"TXID={txId}";
        }
    }
}
