// Stand-in for Heijden.DNS (see Heijden.DNS.csproj): the resolver the agent calls, handed on to
// ARSoft.Tools.Net's DnsClient.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;

namespace Heijden.DNS
{
    public enum TransportType
    {
        Udp
    }

    /// <summary>Query types (the values are the DNS record type numbers).</summary>
    public enum QType : ushort
    {
        A = 1
    }

    public enum QClass : ushort
    {
        IN = 1
    }

    /// <summary>Record types of the answers (the values are the DNS record type numbers).</summary>
    public enum Type : ushort
    {
        A = 1
    }

    /// <summary>The data of an answer record; its text is the address for A and AAAA records.</summary>
    public class Record
    {
        private readonly string text;

        internal Record(DnsRecordBase record)
        {
            text = record switch
            {
                ARecord a => a.Address.ToString(),
                AaaaRecord aaaa => aaaa.Address.ToString(),
                _ => record.ToString()
            };
        }

        public override string ToString() => text;
    }

    public class AnswerRR
    {
        public Type Type { get; internal set; }

        public Record RECORD { get; internal set; }
    }

    public class Response
    {
        /// <summary>Empty when the server answered without error.</summary>
        public string Error { get; internal set; } = string.Empty;

        public List<AnswerRR> Answers { get; } = new List<AnswerRR>();
    }

    public class Resolver
    {
        private readonly IPAddress server;
        private readonly int port;

        public Resolver(IPAddress dnsServer, int port)
        {
            server = dnsServer;
            this.port = port;
        }

        public bool Recursion { get; set; } = true;

        /// <summary>Kept for callers; answers are never cached here.</summary>
        public bool UseCache { get; set; }

        /// <summary>Seconds to wait for one answer.</summary>
        public int TimeOut { get; set; } = 1;

        public int Retries { get; set; } = 3;

        public TransportType TransportType { get; set; } = TransportType.Udp;

        public Response Query(string name, QType qtype, QClass qclass)
        {
            var response = new Response();
            // Over UDP, with TCP for an answer too long for a datagram.
            IClientTransport[] transports = { new UdpClientTransport(port), new TcpClientTransport(port) };
            var client = new DnsClient(new[] { server }, transports, true, Math.Max(1, TimeOut) * 1000);
            var options = new DnsQueryOptions { IsRecursionDesired = Recursion };
            DnsMessage message = null;
            for (var attempt = 0; attempt < Math.Max(1, Retries) && message == null; attempt++)
            {
                try
                {
                    message = client.Resolve(DomainName.Parse(name), (RecordType)qtype, (RecordClass)qclass, options);
                }
                catch (Exception ex)
                {
                    response.Error = ex.Message;
                    return response;
                }
            }

            if (message == null)
            {
                response.Error = "Timeout Error";
                return response;
            }

            if (message.ReturnCode != ReturnCode.NoError)
            {
                response.Error = message.ReturnCode.ToString();
                return response;
            }

            response.Answers.AddRange(message.AnswerRecords.Select(r => new AnswerRR
            {
                Type = (Type)r.RecordType,
                RECORD = new Record(r)
            }));
            return response;
        }
    }
}
