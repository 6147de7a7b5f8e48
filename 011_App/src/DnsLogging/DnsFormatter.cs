/*
 * Static helpers that turn endpoints, raw bytes, resource records and DNS messages into
 * single-line log text. FormatFlow places two endpoint strings around a direction arrow.
 * FormatDnsMessage builds a header from the transaction id and status fields, then adds the
 * questions and each record section, with records rendered by FormatResourceRecord. No state is
 * kept, so the helpers can be called in any order.
 */
using System;
using System.Linq;
using System.Net;
using ARecordTypes;
using CNameRecords;
using DnsMessaging;
using DnsRecordModel;
using PtrRecords;
using SoaRecords;

namespace DnsLogging
{
    public static class DnsFormatter
    {
        public static string FormatEndpoint(IPEndPoint ep, bool isShortFormat = false, string nullEndPointDefaultName = "<null>")
        {
            // A null endpoint gives the placeholder in short format and an empty string otherwise;
            // because FormatFlow defaults to short format, null ends print as "<null>" there.
            if (ep == null)
            {
                if (isShortFormat)
                {
                    return nullEndPointDefaultName;
                }

                return string.Empty;
            }

            return $"{ep.Address}:{ep.Port}";
        }

        public static string FormatDirection(bool forwarded)
        {
            // With the local side first in FormatFlow, "->" reads as outgoing and "<-" as
            // forwarded traffic.
            if (!forwarded)
            {
                return "->";
            }

            return "<-";
        }

        public static string FormatFlow(IPEndPoint? local, IPEndPoint? remote, bool isShortFormat = true, bool forwarded = false)
        {
            return $"{FormatEndpoint(local, isShortFormat)} {FormatDirection(forwarded)} {FormatEndpoint(remote, isShortFormat)}";
        }

        public static string FormatHexDump(byte[] data)
        {
            if (data == null)
            {
                return "hex=<null> len=0";
            }

            // At most 96 bytes are dumped, but len reports the full length: a 200-byte buffer
            // gives 192 hex characters and len=200.
            int count = Math.Min(data.Length, 96);
            return $"hex={Convert.ToHexString(data.AsSpan(0, count)).ToLowerInvariant()} " +
                   $"len={data.Length}";
        }

        public static string FormatPacket(DnsPacket packet)
        {
            return packet.ToString();
        }

        public static string FormatResourceRecord(DnsResourceRecord? record)
        {
            if (record == null)
            {
                return "<null>";
            }

            // The type tests run in order; any other record type falls back to its RecordType
            // value.
            if (record is ARecord A)
            {
                return $"[A] {A.Address}";
            }
            if (record is CNameRecord CNAME)
            {
                return $"[CNAME] {CNAME.CanonicalName}";
            }
            if (record is DnsRecords.AaaaRecord AAAA)
            {
                return $"[AAAA] {AAAA.GetAddress()}";
            }
            if (record is PtrRecord PTR)
            {
                return $"[PTR] {PTR.Target}";
            }
            if (record is SoaRecord SOA)
            {
                return $"[SOA] {SOA.PrimaryNameServer}";
            }

            return $"Type:{record.RecordType}";
        }

        public static string FormatDnsMessage(DnsMessage? msg)
        {
            if (msg == null)
            {
                return "<null>";
            }

            string queries = string.Empty;
            string answers = string.Empty;
            string authority = string.Empty;
            string additional = string.Empty;

            // Questions are joined through their own ToString.
            queries = string.Join(",", msg.Questions.Select(q => q));
            answers = string.Join(",", msg.Answers.Select(r => FormatResourceRecord(r)));
            authority = string.Join(",", msg.Authorities.Select(r => FormatResourceRecord(r)));
            additional = string.Join(",", msg.Additionals.Select(r => FormatResourceRecord(r)));

            string summary = $"[DNS {FormatTransactionId(msg.Id)}]";
            // The response code appears only on responses.
            if (!msg.IsQuery)
            {
                summary += $" RetCode={msg.ResponseCode}";
            }
            // A nonzero status is printed as eight hex digits, so 5 becomes 0x00000005.
            if (msg.NativeStatus != 0)
            {
                summary += $" ExtractStatus=0x{msg.NativeStatus:X8}";
            }

            // Empty sections are left out; the questions follow after a bare space, while the
            // other sections get a labelled, comma-led prefix.
            if (queries.Length > 0)
            {
                summary += " " + queries;
            }
            if (answers.Length > 0)
            {
                summary += ", Answers: " + answers;
            }
            if (authority.Length > 0)
            {
                summary += ", Authority: " + authority;
            }
            if (additional.Length > 0)
            {
                summary += ", Additional: " + additional;
            }

            return summary;
        }

        public static string FormatTransactionId(ushort transactionId)
        {
            return $"TXID={transactionId}";
        }
    }
}
