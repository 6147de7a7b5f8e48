using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using ARecordTypes;
using DnsMessaging;
using DnsNames;
using DnsQuestions;
using DnsRecordModel;

namespace DnsWire;

/// <summary>
/// Serializes an <see cref="DnsMessage"/> to DNS wire format per
/// RFC 1035 §4.1.
/// </summary>
internal static class DnsWireWriter
{
    public static void SerializeMessage(DnsMessage message, bool lengthPrefixed, out byte[] bytes)
    {
        if (message is null) throw new ArgumentNullException(nameof(message));
        if (message.Authorities.Count != 0) throw new NotSupportedException($"DnsWireWriter does not serialize authority records; got {message.Authorities.Count}.");
        if (message.Additionals.Count != 0) throw new NotSupportedException($"DnsWireWriter does not serialize additional records; got {message.Additionals.Count}.");
        foreach (var ext in message.Answers) if (ext is not ARecord) throw new NotSupportedException("DnsWireWriter only supports A answer records; got " + (ext?.GetType().Name ?? "null") + ".");
        using var b = new MemoryStream();
        WriteHeader(b, message);
        WriteQuestions(b, message.Questions);
        WriteAnswers(b, message.Answers);
        // 65535 is the most a 16-bit length or TCP prefix can express, so a larger body could not
        // be framed.
        if (b.Length > 65535) throw new FormatException($"DNS message exceeds {65535} bytes ({b.Length}).");
        // With the prefix, the first two bytes hold the body length big-endian; a 30-byte body
        // becomes 32 bytes starting 0x00 0x1E.
        if (lengthPrefixed) { using var w = new MemoryStream(); WriteUInt16(w, (ushort)b.Length); b.WriteTo(w); bytes = w.ToArray(); return; }
        bytes = b.ToArray();
    }

    private static void WriteHeader(MemoryStream m, DnsMessage msg)
    {
        // The low four bits of the flags word are replaced by the response code, so any code above
        // 15 loses its high bits.
        ushort word = (ushort)((msg.Flags & 0xFFF0) | ((byte)msg.ResponseCode & 0x0F));
        WriteUInt16(m, msg.Id);
        WriteUInt16(m, word);
        WriteUInt16(m, (ushort)msg.Questions.Count);
        WriteUInt16(m, (ushort)msg.Answers.Count);
        // Authority and additional counts are always zero, matching the checks that reject those
        // sections.
        WriteUInt16(m, 0);
        WriteUInt16(m, 0);
    }

    private static void WriteQuestions(MemoryStream m, System.Collections.Generic.List<DnsQuestion> l)
    {
        foreach (var q in l)
        {
            WriteName(m, q.Name);
            WriteUInt16(m, (ushort)q.Type);
            WriteUInt16(m, (ushort)q.Class);
        }
    }

    private static void WriteAnswers(MemoryStream m, System.Collections.Generic.List<DnsResourceRecord> l)
    {
        // The cast is guarded by the earlier type check in SerializeMessage; calling this directly
        // with other record types would throw.
        foreach (ARecord record in l)
        {
            WriteName(m, record.OwnerName);
            // Type is written as 1 (A) whatever RecordType holds on the record.
            WriteUInt16(m, 1);
            WriteUInt16(m, (ushort)record.RecordClass);
            WriteUInt32(m, record.TimeToLive);
            // RDLENGTH of 4 is written before the address, so the address length check must fail
            // rather than write a mismatched body.
            WriteUInt16(m, 4);
            var bytesA = record.Address.GetAddressBytes();
            if (bytesA.Length != 4) throw new FormatException($"ARecord address must be IPv4 ({4} bytes); got {bytesA.Length} bytes.");
            m.Write(bytesA, 0, bytesA.Length);
        }
    }

    private static void WriteName(MemoryStream m, DnsName n)
    {
        if (n == null) throw new FormatException("DNS name cannot be null.");
        // Names are expected fully qualified, so the last split piece is the empty string after
        // the trailing dot and is skipped by the loop bound.
        string s = n.ToString(), tA = s;
        int wl = 0;
        if (tA == ".") { m.WriteByte(0); return; }
        var f = tA.Split('.');
        for (int i = 0; i < f.Length - 1; i++)
        {
            string l = f[i];
            if (l.Length == 0) throw new FormatException("DNS name contains an empty label.");
            foreach (char c in l) if (c > 0x7F) throw new FormatException("DNS label contains non-ASCII character (apply IDNA/punycode upstream): " + l + ".");
            var bytesL = System.Text.Encoding.ASCII.GetBytes(l);
            if (bytesL.Length > 63) throw new FormatException($"DNS label exceeds {63} bytes: {l}.");
            m.WriteByte((byte)bytesL.Length); m.Write(bytesL, 0, bytesL.Length); wl += 1 + bytesL.Length;
            // The added 1 reserves room for the closing zero byte within the 255-byte name limit.
            if (wl + 1 > 255) throw new FormatException($"DNS name exceeds {255} bytes.");
        }
        m.WriteByte(0);
    }

    private static void WriteUInt16(MemoryStream m, ushort v)
    { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(s, v); m.Write(s); }

    private static void WriteUInt32(MemoryStream m, uint v)
    { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(s, v); m.Write(s); }
}
