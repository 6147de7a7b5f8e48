/*
 * Builds one-line text for DNS diagnostics, covering endpoints, direction arrows, single records
 * and whole messages. FormatMessage formats each record section through FormatRecord and the
 * header through FormatTransactionId. FormatEndpointPair combines FormatEndpoint and
 * FormatDirection. All methods are static and share no state.
 */
namespace DnsDiagnostics {
    using System;
    using System.Linq;
    using System.Net;
    using RedirectionRoutes;

    public static class DnsFormatter {

        public static string FormatEndpoint(IPEndPoint ep, bool addMissingNulls = false, string nullReplacement = "<null>") {
            if (ep == null && addMissingNulls) {
                return nullReplacement;
            } else if (ep == null) {
                return string.Empty;
            }

            return $"{ep.Address}:{ep.Port}";
        }

        public static string FormatDirection(bool directionIsIn) {
            return directionIsIn ? "<-" : "->";
        }

        public static string FormatEndpointPair(IPEndPoint src, IPEndPoint dst, bool addMissingNullsToEps = true, bool directionIsIn = false) {
            return $"{FormatEndpoint(src, addMissingNullsToEps)} {FormatDirection(directionIsIn)} {FormatEndpoint(dst, addMissingNullsToEps)}";
        }

        public static string FormatRecordType(DnsRecordType m) {
            return m.ToString();
        }

        /// <summary>
        /// Concrete types are tested in order, each getting a bracketed tag; any unmatched type
        /// falls back to "Type:" plus rr.bf8gEjQ0RNH().
        /// </summary>
        public static string FormatRecord(DnsRecord rr) {
            if (rr == null) {
                return "<null>";
            }
            if (rr is ARecord) {
                ARecord aRec = rr as ARecord;
                return $"[A] {aRec.F4dg3Uek2Qb()}";
            } else if (rr is CnameRecord) {
                CnameRecord cnameRec = rr as CnameRecord;
                return $"[CNAME] {cnameRec.MiHg3axiqWE()}";
            } else if (rr is AaaaRecord) {
                AaaaRecord aaaaRec = rr as AaaaRecord;
                return $"[AAAA] {aaaaRec.vd4gvO4drMx()}";
            } else if (rr is PtrRecord) {
                PtrRecord ptrRec = rr as PtrRecord;
                return $"[PTR] {ptrRec.iongEYkvpi9()}";
            } else if (rr is RouteOptions) {
                // RouteOptions records are tagged as SOA in the output.
                RouteOptions soaRec = rr as RouteOptions;
                return $"[SOA] {soaRec.Source()}";
            } else {
                return $"Type:{rr.bf8gEjQ0RNH()}";
            }
        }

        public static string FormatMessage(DnsMessage m) {
            if (m == null) {
                return "<null>";
            }

            string questionString = string.Empty;
            string answerString = string.Empty;
            string authorityString = string.Empty;
            string additionalString = string.Empty;

            // Questions are joined through their own string conversion, not FormatRecord.
            questionString = string.Join(',', m.Gmag3FUmPeK().Select(x => x));
            answerString = string.Join(',', m.KPFg3Bba52P().Select(FormatRecord));
            authorityString = string.Join(',', m.q4Vg3cIUI88().Select(FormatRecord));
            additionalString = string.Join(',', m.l39g3bVA3vF().Select(FormatRecord));

            string res = "[DNS " + FormatTransactionId(m.uNLg3xoPAX4()) + "]";

            // RetCode is appended only when CR3g3L6jhu2() returns false.
            if (!m.CR3g3L6jhu2()) {
                res += $" RetCode={m.e3Eg373rXSs()}";
            }

            // Empty sections are left out, so a message with no records prints only the TXID
            // header and any RetCode.
            if (questionString.Length > 0) {
                res += " " + questionString;
            }
            if (answerString.Length > 0) {
                res += ", Answers: " + answerString;
            }
            if (authorityString.Length > 0) {
                res += ", Authority: " + authorityString;
            }
            if (additionalString.Length > 0) {
                res += ", Additional: " + additionalString;
            }

            return res;
        }

        /// <summary>
        /// The ID prints in decimal, e.g. 4660 gives "TXID=4660".
        /// </summary>
        public static string FormatTransactionId(ushort a) {
            return $"TXID={a}";
        }
    }
}
