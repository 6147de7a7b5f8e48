/*
 * Turns DNS messages, records and endpoints into single-line log strings. FormatMessage renders
 * each record section through FormatRecord and prefixes the transaction id, while FormatRoute
 * joins two FormatEndpoint results around a FormatDirection arrow. All members are static and keep
 * no state.
 */
using System;
using System.Linq;
using System.Net;
using DnsMessage = ARSoft.Tools.Net.Dns.DnsMessage;

namespace DnsLogging
{
    // Inside the namespace, so that the package's record types win over the same names that the
    // global usings bring in.
    using ARSoft.Tools.Net.Dns;

    public static class DnsLogFormatter
    {
        public static string FormatEndpoint(IPEndPoint ep, bool addPort = false, string defaultValue = "<null>")
        {
            // A null endpoint becomes defaultValue only when addPort is set, otherwise an empty
            // string; FormatRoute passes addPort true by default, so a missing side prints
            // "<null>".
            if (ep == null)
            {
                if (addPort) {
                    return defaultValue;
                }
                return String.Empty;
            }
            return $"{ep.Address}:{ep.Port}";
        }

        public static string FormatDirection(bool isOut)
        {
            return isOut ? "<-" : "->";
        }
        
        public static string FormatRoute(IPEndPoint src, IPEndPoint dst, bool addPort = true, bool isOut = false)
        {
            return $"{FormatEndpoint(src, addPort)} {FormatDirection(isOut)} {FormatEndpoint(dst, addPort)}";
        }
        
        public static string FormatValue(RecordType value)
        {
            return value.ToString();
        }
        
        public static string FormatRecord(DnsRecordBase answer)
        {
            if (answer == null)
            {
                return "<null>";
            }
            // Each known record type is tested in turn and shown with its main field; any other
            // type falls through to "Type:" plus its record type.
            if (answer is ARecord) {
                ARecord aRecord = answer as ARecord;
                return $"[A] {aRecord.Address}";
            }
            if (answer is CNameRecord) {
                CNameRecord cNameRecord = answer as CNameRecord;
                return $"[CNAME] {cNameRecord.CanonicalName}";
            }
            if (answer is AaaaRecord) {
                AaaaRecord aaaaRecord = answer as AaaaRecord;
                return $"[AAAA] {aaaaRecord.Address}";
            }
            if (answer is PtrRecord) {
                PtrRecord ptrRecord = answer as PtrRecord;
                return $"[PTR] {ptrRecord.PointerDomainName}";
            }
            if (answer is SoaRecord) {
                SoaRecord soaRecord = answer as SoaRecord;
                return $"[SOA] {soaRecord.MasterName}";
            }
            return $"Type:{answer.RecordType}";
        }
        
        public static string FormatMessage(DnsMessage msg)
        {
            if (msg == null)
            {
                return "<null>";
            }
            string questions = string.Empty, answers = string.Empty, 
                authorities = string.Empty, additional = string.Empty;
            // Questions are joined through their own ToString; the identity Select only hands them
            // to string.Join.
            questions = string.Join(',', msg.Questions.Select(question => question));
            answers = string.Join(',', msg.AnswerRecords.Select(FormatRecord));
            authorities = string.Join(',', msg.AuthorityRecords.Select(FormatRecord));
            additional = string.Join(',', msg.AdditionalRecords.Select(FormatRecord));
            
            string result = $"[DNS {FormatTransactionId(msg.TransactionID)}]";

            // Only responses carry a return code, so queries leave it out.
            if (!msg.IsQuery)
            {
                result += $" RetCode={msg.ReturnCode}";
            }
            // Empty sections are skipped, so a query with one question and no records yields just
            // "[DNS TXID=5] " followed by that question.
            if (questions.Length > 0) {
                result += $" {questions}";
            }
            if (answers.Length > 0) {
                result += $", Answers: {answers}";
            }
            if (authorities.Length > 0) {
                result += $", Authority: {authorities}";
            }
            if (additional.Length > 0) {
                result += $", Additional: {additional}";
            }
            return result;
        }
        
        public static string FormatTransactionId(ushort TransactionID)
        {
            // The id is printed in decimal, so 4660 gives "TXID=4660".
            return $"TXID={TransactionID}";
        }
    }
}
